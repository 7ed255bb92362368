namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// Who is numbering and who is numbered — the pairing whose counters are independent.
/// </summary>
/// <param name="ProviderId">The submitter's own id — ISA06 / GS02.</param>
/// <param name="PayerId">The receiver's id — ISA08 / GS03.</param>
public readonly record struct SubmissionIdentity(string ProviderId, string PayerId)
{
    /// <summary>
    /// Appears in operator-facing error messages from the allocator.
    /// </summary>
    public override string ToString() => $"{ProviderId}→{PayerId}";
}
