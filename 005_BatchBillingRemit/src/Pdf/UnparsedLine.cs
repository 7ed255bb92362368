namespace BatchBilling.Remit.Pdf;

/// <summary>
/// Represents a line of text extracted from a remittance PDF that didn't match
/// any of the parser's known row formats, so callers can inspect what was dropped.
/// </summary>
/// <param name="File">Source filename.</param>
/// <param name="Page">Page number within the source PDF.</param>
/// <param name="Text">Full text of the unmatched line.</param>
public sealed record UnparsedLine(string File, int Page, string Text);
