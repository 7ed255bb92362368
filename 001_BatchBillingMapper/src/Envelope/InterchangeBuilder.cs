/*
 * Produces the complete 837 Professional text for one batch as one interchange, one functional
 * group and one transaction set, with '*' between elements and '~' after segments. Build writes
 * the envelope headers, the billing provider and receiver blocks and the provider-level HL. It
 * then hands each subscriber to a ClaimEmitter sharing the same writer and closes with SE, GE and
 * IEA. Control numbers and the timestamp come from BatchParameters, and FileName builds the output
 * name from the same values.
 */
using System.Globalization;
using BatchBilling.Mapper.Emit;
using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// Wraps claims in the X12 837 Professional envelope:
/// ISA/GS at the interchange, ST/SE per transaction set, HL loops per
/// subscriber.
/// </summary>
public sealed class InterchangeBuilder
{
    private readonly X12Constants _constants;
    private readonly BillingProvider _provider;
    private readonly Payer _payer;

    public InterchangeBuilder(X12Constants constants, BillingProvider provider, Payer payer)
    {
        _constants = constants;
        _provider = provider;
        _payer = payer;
    }

    public SubmissionIdentity Identity => new(_provider.SubmitterId, _payer.Id);

    public string Build(IReadOnlyList<Subscriber> subscribers, BatchParameters parameters)
    {
        var writer = new SegmentWriter('*', '~');
        var transactionControl = parameters.ControlNumbers.TransactionSet.ToString(CultureInfo.InvariantCulture);
        var groupControl = parameters.ControlNumbers.FunctionalGroup.ToString(CultureInfo.InvariantCulture);
        // ISA13 is zero-padded to nine digits, so 42 becomes 000000042. IEA02 reuses the same
        // padded string.
        var interchangeControl = parameters.ControlNumbers.Interchange.ToString(CultureInfo.InvariantCulture).PadLeft(9, '0');
        var yyyyMMdd = parameters.GeneratedUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var yyMMdd = parameters.GeneratedUtc.ToString("yyMMdd", CultureInfo.InvariantCulture);
        var hhmm = parameters.GeneratedUtc.ToString("HHmm", CultureInfo.InvariantCulture);

        // ISA dates use yyMMdd while GS and BHT use yyyyMMdd. Sender and receiver IDs are
        // right-padded to 15 characters, and ISA15 is T for a test batch and P otherwise.
        writer.Append("ISA",
            "00", new string(' ', 10), "00", new string(' ', 10),
            "ZZ", _provider.SubmitterId.PadRight(15), _payer.InterchangeReceiverQualifier,
            _payer.ReceiverId.PadRight(15), yyMMdd, hhmm, _constants.RepetitionSeparator,
            _constants.InterchangeControlVersion, interchangeControl, "1", parameters.IsTest ? "T" : "P",
            _constants.ComponentSeparator);
        writer.Append("GS", _constants.FunctionalIdentifier, _provider.SubmitterId,
            _payer.ReceiverId, yyyyMMdd, hhmm, groupControl, _constants.ResponsibleAgency,
            _constants.ImplementationReference);

        // --- one ST/SE transaction set for the whole batch ---
        writer.BeginTransaction();
        // BeginTransaction is called just before ST, and SE01 is later read from
        // TransactionSegmentCount.
        writer.Append("ST", _constants.TransactionSetCode, transactionControl, _constants.ImplementationReference);
        writer.Append("BHT", _constants.BhtStructure, _constants.BhtPurpose, transactionControl,
            yyyyMMdd, hhmm, _constants.BhtTransactionType);

        // --- 2010AA billing provider ---
        writer.Append("NM1", "41", "2", _provider.Name, "", "", "", "", "46", _provider.SubmitterId);
        writer.Append("PER", "IC", _provider.ContactName, "TE", _provider.ContactPhone);

        // --- 2010BA / 2010BB payer ---
        writer.Append("NM1", "40", "2", _payer.ReceiverName, "", "", "", "", _payer.ReceiverIdQualifier,
            _payer.ReceiverId);

        // --- hierarchical structure (HL) ---
        writer.Append("HL", "1", "", "20", "1");
        // PRV is written only when the provider has both a primary ID and a taxonomy code. Without
        // a primary ID, NM1*85 also drops its identifier pair.
        if (_provider.PrimaryId is not null && !string.IsNullOrWhiteSpace(_provider.TaxonomyCode))
        {
            writer.Append("PRV", "BI", "PXC", _provider.TaxonomyCode);
        }

        if (_provider.PrimaryId is { } primaryId)
        {
            writer.Append("NM1", "85", "2", _provider.Name, "", "", "", "", primaryId.Qualifier, primaryId.Value);
        }
        else
        {
            writer.Append("NM1", "85", "2", _provider.Name);
        }

        writer.Append("N3", _provider.AddressLine1);
        writer.Append("N4", _provider.City, _provider.State, _provider.Zip9);
        writer.Append("REF", "EI", _provider.TaxId);

        // --- per-subscriber HL loops and claims ---
        var emitter = new ClaimEmitter(_constants, _provider, _payer);
        // HL01 1 is the provider level, so subscribers are numbered from 2 upward in list order.
        var hierarchicalId = 2;
        foreach (var subscriber in subscribers)
        {
            emitter.Emit(writer, subscriber, hierarchicalId);
            hierarchicalId++;
        }

        // --- trailers ---
        writer.Append("SE", writer.TransactionSegmentCount.ToString(CultureInfo.InvariantCulture),
            transactionControl);
        // GE01 and IEA01 are fixed at 1 because Build writes exactly one transaction set and one
        // group.
        writer.Append("GE", "1", groupControl);
        writer.Append("IEA", "1", interchangeControl);

        return writer.Render();
    }

    /// <summary>
    /// Example: submitter S1, a test batch and transaction control 7 give
    /// S1_837P_TEST_yyyyMMdd_7.dat, and a production batch leaves out TEST_. The control number is
    /// not padded here.
    /// </summary>
    public string FileName(BatchParameters parameters)
    {
        var purpose = parameters.IsTest ? "TEST_" : string.Empty;
        var date = parameters.GeneratedUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return $"{_provider.SubmitterId}_837P_{purpose}{date}_{parameters.ControlNumbers.TransactionSet}.dat";
    }
}
