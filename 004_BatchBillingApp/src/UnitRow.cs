using System.ComponentModel;
using System.Globalization;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Report;

namespace BatchBilling.App;

/// <summary>
/// One client's row in the Clients table — the agreement to the left of the
/// report's own columns.
///
/// The row carries the agreement number, units per day, the term (start/end
/// date) and the total contract units. The total is computed from the term
/// and units per day when the agreement can work it out; otherwise the typed
/// total is used.
///
/// Every cell is editable, and the derived columns follow each edit.
///
/// ContractText is BLANK when nobody has said a number. The daily rate lives
/// in UnitsPerDayText.
/// </summary>
public sealed class UnitRow : INotifyPropertyChanged
{
    private readonly UnitTally _tally;
    private readonly DateOnly _today;
    private readonly int _warnWithinDays;

    private string      _agreementNumber;
    private string      _contractText;
    private DateOnly?   _start;
    private DateOnly?   _end;
    private string      _perDayText;     // blank reads as a whole day (1)

    public UnitRow(UnitTally tally, ClientAgreement? agreement, DateOnly today, int warnWithinDays)
    {
        _tally          = tally;
        _today          = today;
        _warnWithinDays = warnWithinDays;

        _start  = agreement?.Start;
        _end    = agreement?.End;

        _agreementNumber = tally.AgreementNumber ?? string.Empty;
        // An agreement without a rate, or no agreement at all, starts at 1 unit per day.
        _perDayText      = (agreement?.UnitsPerDay ?? 1).ToString(CultureInfo.InvariantCulture);
        // Prefill the authorized units; failing that, the stated total of an
        // agreement without a term; otherwise blank so the total can be typed.
        _contractText    = (agreement?.AuthorizedUnits?.ToString(CultureInfo.InvariantCulture))
            ?? ((agreement is not null && (agreement.Start is null || agreement.End is null) && agreement.ContractUnits > 0)
                ? agreement.ContractUnits.ToString(CultureInfo.InvariantCulture) : string.Empty);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // --- fixed columns ----------------------------------------------------
    public string ClientId => _tally.ClientId;

    /// <summary>Editable: the number on the contract forms.</summary>
    public string AgreementNumber
    {
        get => _agreementNumber;
        set
        {
            var text = (value ?? string.Empty).Trim();
            if (text == _agreementNumber) return;
            _agreementNumber = text;
            Recalculated(nameof(AgreementNumber));
        }
    }

    /// <summary>The agreement's status as its shared label.</summary>
    public string StatusText => AgreementStatuses.Label(Current.Status);

    /// <summary>
    /// True while the agreement is not yet in effect — rendered amber in the
    /// Status column (xaml DataTrigger references this name).
    /// </summary>
    public bool Pending => Current.Status == AgreementStatus.Pending;

    public string Name => _tally.Name;

    public int Billed       => _tally.Billed;
    public int Hospital     => _tally.Hospital;
    public int Leave        => _tally.Leave;
    public int NotServed    => _tally.NotServed;
    public int Other        => _tally.Other;
    public int NotThisBatch => _tally.NotThisBatch;

    /// <summary>
    /// The term's first day. Editable; blank means no start date. Day-granular,
    /// like the agreement itself.
    /// </summary>
    public DateTime? StartDate
    {
        get => _start?.ToDateTime(TimeOnly.MinValue);
        set => SetDate(value, ref _start, nameof(StartDate));
    }

    /// <summary>
    /// The term's last day. Editable; blank means nobody has entered an end
    /// date OR the contract is open-ended.
    /// </summary>
    public DateTime? EndDate
    {
        get => _end?.ToDateTime(TimeOnly.MinValue);
        set => SetDate(value, ref _end, nameof(EndDate));
    }

    /// <summary>
    /// Units done each day, as TYPED ("1" by default). Only blank or whole
    /// numbers ≥1 are accepted; anything else is ignored.
    /// </summary>
    public string UnitsPerDayText
    {
        get => _perDayText;
        set
        {
            var text = (value ?? string.Empty).Trim();
            if (text == _perDayText) return;

            // Zero and negative rates are refused, so UnitsPerDay is always at least 1.
            if (text.Length > 0 &&
                (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units)
                 || units < 1))
                return;                       // ignore: no partly-valid value stored

            _perDayText = text;
            Recalculated(nameof(UnitsPerDayText));
        }
    }

    /// <summary>
    /// The total contract units: what was typed, or when nothing was typed the
    /// total the row works out. Only blank or whole numbers ≥0 are accepted.
    /// </summary>
    public string ContractText
    {
        // A typed total shows as typed. A blank cell shows the computed total instead, so the
        // column is blank only when neither exists.
        get => _contractText.Length > 0
            ? _contractText
            : (Current.ContractUnits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        set
        {
            var text = (value ?? string.Empty).Trim();
            // Compares against the stored text, not the displayed one. Re-typing the computed
            // number into a blank cell therefore stores it as a typed value.
            if (text == _contractText) return;

            // Bad input leaves the previous value untouched and raises no change. The grid then
            // re-reads the old text, so the cell shows its stored value again.
            if (text.Length > 0 &&
                (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units)
                 || units < 0))
                return;                       // ignore: full stop invalid for a contract

            _contractText = text;
            Recalculated(nameof(ContractText));
        }
    }

    public DateOnly? Start => _start;

    public DateOnly? End => _end;

    /// <summary>The daily rate; blank or unreadable text counts as 1.</summary>
    public int UnitsPerDay =>
        int.TryParse(_perDayText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units) && units >= 1
            ? units
            : 1;

    /// <summary>True when nothing was typed, so the total shown is the one the term works out.</summary>
    public bool ContractIsComputed => _contractText.Length == 0;

    /// <summary>The total as typed, or null when nothing readable was typed.</summary>
    public int? TypedUnits => TypedContract;

    /// <summary>
    /// Total contract units for this client: computed from the agreement when
    /// it can be; otherwise what was typed. Null when neither.
    /// </summary>
    public int? ContractUnits => Current.ContractUnits;

    /// <summary>Remaining units; blank when there is no total.</summary>
    public string RemainingText => Current.Remaining?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>Days left to the term's end; "ended" once past it, blank without one.</summary>
    public string DaysLeftText => Current.DaysLeft is { } d
        ? (d < 0 ? "ended" : d.ToString(CultureInfo.InvariantCulture))
        : string.Empty;

    /// <summary>True with a term nearly up — the table flags it.</summary>
    public bool Expiring => Current.Expiring;

    /// <summary>
    /// Over its total contract units. Computed off the effective agreement,
    /// not the baked-in tally.
    /// </summary>
    public bool OverContract => Current.OverContract;

    // --------------------------------------------------------------------

    private int? TypedContract => int.TryParse(_contractText, NumberStyles.Integer,
                                               CultureInfo.InvariantCulture, out var units) ? units : null;

    /// <summary>
    /// THIS client's agreement as the row says it now — the term, the unit
    /// rate, the number, and the contract units.
    ///
    /// ContractUnits is the agreement's computed total when it has one, so
    /// the contract value matches what the Clients-tab "Remaining" column
    /// displays; otherwise the typed total.
    /// </summary>
    public ClientAgreement Agreement(string providerId = "")
    {
        // ContractUnits starts as the typed total, or 0 when blank, because the record needs a
        // number. AuthorizedUnits keeps null, so "nothing typed" stays apart from a typed 0.
        var agreement = new ClientAgreement(
            ProviderId:     providerId,
            ClientId:       ClientId,
            AgreementNumber: _agreementNumber.Length > 0 ? _agreementNumber : null,
            ContractUnits:  TypedContract ?? 0,
            Note:           null,
            UpdatedUtc:     DateTimeOffset.UtcNow,
            Start:          Start,
            End:            End,
            UnitsPerDay:    UnitsPerDay,
            AuthorizedUnits: TypedContract);

        // When a computed total exists, prefer it — it is the contract value
        // used for remaining, over-contract and the envelope read-outs.
        var units = agreement.Units;
        // Keeps the computed total when the agreement can work one out. Otherwise it falls back to
        // the typed total, then to 0, so ContractUnits is never left null.
        return units == agreement.ContractUnits ? agreement : agreement with { ContractUnits = units ?? TypedContract ?? 0 };
    }

    /// <summary>
    /// A row counts as empty only when dates, typed total and number are all blank. The
    /// units-per-day rate is not considered.
    /// </summary>
    public bool IsEmpty => Start is null && End is null && TypedContract is null
                           && _agreementNumber.Length == 0;

    /// <summary>
    /// The tally with THIS row's numbers live: the contract from the agreement
    /// or the typed column, and the term's days left, expiry and status read
    /// off TODAY. Re-read on every change so the other columns track the edit
    /// immediately.
    /// </summary>
    private UnitTally Current
    {
        get
        {
            var agreement = Agreement();

            // This is rebuilt on every read, from a fresh Agreement() and _today. Each derived
            // column reflects the latest edit without a cached value to invalidate.
            return _tally with
            {
                ContractUnits  = agreement.Units ?? TypedContract,
                Start          = Start,
                End            = End,
                DaysLeft       = agreement.DaysLeft(_today),
                Expiring       = agreement.IsExpiring(_today, _warnWithinDays),
                AgreementNumber = agreement.AgreementNumber,
                Status         = agreement.Status(_today, _warnWithinDays),
            };
        }
    }

    private void SetDate(DateTime? value, ref DateOnly? field, string name)
    {
        // The time of day is dropped. Two picks on the same day compare equal and raise no change.
        DateOnly? date = value is { } d ? DateOnly.FromDateTime(d) : null;
        if (date == field) return;
        field = date;
        Recalculated(name);
    }

    /// <summary>
    /// Every edit announces all derived columns, since any input can move any of them. For example,
    /// a later end date raises the computed total, the remaining units and the days left.
    /// </summary>
    private void Recalculated(string edited)
    {
        Changed(edited);
        // The derived columns move whatever was typed:
        //  - total contract (up/down as the span length changes),
        //  - remaining,
        //  - days left, expiring notice = term-level,
        //  - The Clients-tab "Over cont." cell.
        Changed(nameof(ContractText));
        Changed(nameof(StatusText));
        Changed(nameof(Pending));
        Changed(nameof(ContractIsComputed));
        Changed(nameof(ContractUnits));
        Changed(nameof(RemainingText));
        Changed(nameof(DaysLeftText));
        Changed(nameof(Expiring));
        Changed(nameof(OverContract));
    }

    private void Changed(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
