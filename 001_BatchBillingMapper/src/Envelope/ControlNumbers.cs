namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// The three numbers a 997 echoes, so an acknowledged file can be tied to what went out.
/// </summary>
/// <remarks>
/// ISA13, GS06 and ST02 are kept as separate fields, although they normally move together.
/// </remarks>
public sealed record ControlNumbers
{
    /// <summary>
    /// Incremented independently by Next, so fields seeded apart stay apart.
    /// </summary>
    public required int Interchange { get; init; }
    public required int FunctionalGroup { get; init; }
    public required int TransactionSet { get; init; }

    /// <summary>All three aligned on the same value — the normal case.</summary>
    public static ControlNumbers Aligned(int value) => new()
    {
        Interchange = value,
        FunctionalGroup = value,
        TransactionSet = value
    };

    /// <summary>The next set in the same sequence.</summary>
    public ControlNumbers Next() => new()
    {
        Interchange = Interchange + 1,
        FunctionalGroup = FunctionalGroup + 1,
        TransactionSet = TransactionSet + 1
    };
}
