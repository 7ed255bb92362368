using BatchBilling.Remit.Pdf;

namespace BatchBilling.Remit.Convert;

/// <summary>
/// The extracted text of a remittance PDF: one entry per page, in order, each holding that
/// page's lines.
/// </summary>
public sealed record MhcpInput(string Name, IReadOnlyList<IReadOnlyList<string>> Pages);
