namespace BatchBilling.App;

/// <summary>
/// Why a person is being asked to pick a provider: the question shown and the line that explains
/// what the answer decides.
/// </summary>
public sealed record ProviderPurpose(string Question, string Explanation)
{
    /// <summary>
    /// Billing and Month share the same explanation because both choose the provider a submission
    /// file is built under, which sets the name, ID and numbering sequence.
    /// </summary>
    public static readonly ProviderPurpose Billing = new(
        "Which is this workbook for?",
        "Every claim in this workbook will be submitted under the provider you choose. It decides the name and ID on the file, and which numbering sequence the file spends.");

    public static readonly ProviderPurpose Month = new(
        "Which is this month for?",
        "Every claim in this month will be submitted under the provider you choose. It decides the name and ID on the file, and which numbering sequence the file spends.");

    /// <summary>
    /// Records only picks whose stored data is shown and edited, so it spends no numbering
    /// sequence.
    /// </summary>
    public static readonly ProviderPurpose Records = new(
        "Whose records do you want to open?",
        "Clients, homes, agreements and rate models are kept separately for each provider, so this decides whose you see and who any change is saved against. Nothing is billed by answering it.");
}
