namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// One service line an agreement bills — a row of the Register's <c>code</c> table.
/// Only active lines count towards an agreement's daily units.
/// </summary>
/// <param name="ProviderId">The provider the line belongs to.</param>
/// <param name="LineId">The Register's own line identifier.</param>
/// <param name="AgreementId">The agreement the line belongs to.</param>
/// <param name="ProcedureCode">HCPCS code billed on the 837.</param>
/// <param name="UnitsPerDay">Daily units billed for the code. Ordinarily 1.</param>
/// <param name="Rate">What the agreement pays per unit.</param>
/// <param name="IsActive">Whether this service is still being delivered.</param>
/// <param name="UpdatedUtc">Last change, if the backup carries one.</param>
public sealed record BillingLine
{
    /// <summary>
    /// Copy constructor used by record with-expressions; the attribute lets it satisfy required
    /// members. Any new property must be copied here too.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private BillingLine(BillingLine original)
    {
        ProviderId = original.ProviderId;
        LineId = original.LineId;
        AgreementId = original.AgreementId;
        ProcedureCode = original.ProcedureCode;
        Modifier1 = original.Modifier1;
        Modifier2 = original.Modifier2;
        Modifier3 = original.Modifier3;
        Modifier4 = original.Modifier4;
        ProcedureDescription = original.ProcedureDescription;
        DiagnosisCode = original.DiagnosisCode;
        UnitsPerDay = original.UnitsPerDay;
        Rate = original.Rate;
        IsActive = original.IsActive;
        UpdatedUtc = original.UpdatedUtc;
    }

    /// <summary>
    /// Needed alongside the private copy constructor so object initialisers still work.
    /// </summary>
    public BillingLine()
    {
    }

    public required string ProviderId { get; init; }
    public required string LineId { get; init; }
    public required string AgreementId { get; init; }
    public required string ProcedureCode { get; init; }
    public string? Modifier1 { get; init; }
    public string? Modifier2 { get; init; }
    public string? Modifier3 { get; init; }
    public string? Modifier4 { get; init; }
    public string? ProcedureDescription { get; init; }
    public string? DiagnosisCode { get; init; }
    /// <summary>
    /// Zero or negative values still bill one unit in ChargePerDay and UnitsPerDayFor; the stored
    /// value is kept as given.
    /// </summary>
    public int UnitsPerDay { get; init; } = 1;
    public decimal Rate { get; init; }
    /// <summary>
    /// Defaults to active, so a source that omits the flag has its lines counted.
    /// </summary>
    public bool IsActive { get; init; } = true;
    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>Modifiers actually present, in order. Most lines carry none.</summary>
    public IReadOnlyList<string> Modifiers =>
        new[] { Modifier1, Modifier2, Modifier3, Modifier4 }
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m!.Trim())
            .ToList();

    /// <summary>What one day of this line is worth at the agreement rate.</summary>
    public decimal ChargePerDay => Rate * Math.Max(UnitsPerDay, 1);

    /// <summary>The line as it would read on an 837 — <c>A4253</c>, <c>E1399 TN</c>.</summary>
    public string Label => Modifiers.Count == 0
        ? ProcedureCode
        : $"{ProcedureCode} {string.Join(" ", Modifiers)}";
}
