namespace BatchBilling.Remit.Convert;

/// <summary>The text of one X12 835 remittance file, under the name its findings and rows carry.</summary>
public sealed record RemittanceInput(string Name, string Text);
