namespace BatchBilling.Remit.Pdf;

/// <summary>One character, with where the page put it.</summary>
public readonly record struct Glyph(char Text, double X, double Y);
