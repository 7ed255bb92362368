namespace BatchBilling.Mapper.Preview;

using BatchBilling.Mapper.Validate;

/// <summary>
/// One visit, presented for the preview and the re-skip screen. It consumes <see cref="ReconciledLine"/> and <see cref="SkipVerdict"/>; the
/// name, claim key and month are derived from the copied fields.
/// </summary>
/// <remarks>
/// <para>
/// <b>Every property is copied from <see cref="ReconciledLine"/> verbatim.</b> That is the preview's job and the whole of it — the
/// side-by-side comparison exists precisely so that no character is altered, and the same rule applies here. A field missing from the model
/// is a missing column on screen <i>and</i> a future invoice column nobody noticed; both are cheapest to catch here.
/// </para>
/// <para>
/// <b><paramref name="Key"/> is the one field that has no parallel in the model.</b> The presenter keeps its verdicts in a dictionary, and a
/// dictionary wants a string — <see cref="ReconciledLine.WorkbookRow"/> would do, but is <i>"Row 2"</i> on a screen. So the key is composed
/// once and carried with the line. It is not a fact about the visit.
/// </para>
/// </remarks>
public sealed record PreviewLine(
    string Key,
    string ClientId,
    string LastName,
    string FirstName,
    string ClaimId,
    DateOnly ServiceDate,
    string ProcedureCode,
    int Units,
    decimal Charge,
    bool Included,
    StrikeReason Reason = StrikeReason.NotServed,
    string? AgreementNumber = null,
    string? MedicalAssistanceNumber = null,
    string? Modifier = null,
    RowOrigin Origin = RowOrigin.Workbook)
{
    /// <summary>Last name first, for the grid — how a coordinator says it.</summary>
    public string Name => LastName + ", " + FirstName;

    /// <summary>Month and claim, for the subtotal naming a claim.</summary>
    public string ClaimKey => Month.Key + "|" + ClaimId;

    /// <summary>The month of service, for month subtotals.</summary>
    public BillingMonth Month => BillingMonth.Of(ServiceDate);
}
