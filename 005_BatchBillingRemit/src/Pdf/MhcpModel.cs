namespace BatchBilling.Remit.Pdf;

/// <summary>One check or EFT of an MHCP remittance advice, as its payee header and totals give it.</summary>
public sealed class MhcpPayment
{
    public string File { get; init; } = string.Empty;
    public string PayerId { get; set; } = string.Empty;
    public string PayerName { get; init; } = string.Empty;
    public string PayeeName { get; init; } = string.Empty;
    public string PayeeId { get; init; } = string.Empty;
    public string PayeeTin { get; set; } = string.Empty;
    public string VendorNumber { get; init; } = string.Empty;
    public DateOnly? ProductionDate { get; init; }
    public string CheckNumber { get; init; } = string.Empty;
    public DateOnly? CheckDate { get; init; }
    public decimal? Amount { get; set; }
}

/// <summary>One claim of the advice, with its header, its totals line and its service lines.</summary>
public sealed class MhcpClaim
{
    public MhcpPayment? Payment { get; init; }
    public string Status { get; init; } = string.Empty;
    public int Page { get; init; }
    public string Patient { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    public string Contract { get; init; } = string.Empty;
    public string PatientControlNumber { get; init; } = string.Empty;
    public string ClaimNumber { get; init; } = string.Empty;
    public string ClaimType { get; set; } = string.Empty;
    public string PayeeId { get; set; } = string.Empty;
    public string Authorization { get; set; } = string.Empty;
    public string RenderingProvider { get; set; } = string.Empty;
    public string RenderingProviderId { get; set; } = string.Empty;
    public string ProviderControlNumber { get; set; } = string.Empty;
    public decimal? PatientResponsibility { get; set; }
    public decimal? TotalCharge { get; set; }
    public decimal? TotalAdjust { get; set; }
    public decimal? TotalPayment { get; set; }
    public string OriginalReference { get; set; } = string.Empty;
    public List<MhcpLine> Lines { get; } = [];
}

/// <summary>One service line of a claim; continuation rows add adjustments and remarks to it.</summary>
public sealed class MhcpLine
{
    public string Number { get; init; } = string.Empty;
    public DateOnly? ServiceFrom { get; init; }
    public DateOnly? ServiceTo { get; init; }
    public string ProcedureCode { get; init; } = string.Empty;
    public IReadOnlyList<string> Modifiers { get; init; } = [];
    public decimal? Charge { get; init; }
    public string UnitsBilled { get; init; } = string.Empty;
    public string UnitsPaid { get; set; } = string.Empty;
    public decimal? Payment { get; set; }
    public List<MhcpAdjustment> Adjustments { get; } = [];
    public List<string> Remarks { get; } = [];
}

/// <summary>One adjustment of a service line: group code, reason code (CARC), amount and quantity.</summary>
public sealed record MhcpAdjustment(string Group, string Reason, decimal Amount, string Quantity);
