namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// Reserves control numbers for a submission against its own numbering series, one per
/// provider/payer pairing.
/// </summary>
public sealed class ControlNumberAllocator : IControlNumberAllocator
{
    /// <summary>
    /// The only state; every reservation goes through the store, so two allocators over one store
    /// share a series.
    /// </summary>
    private readonly IControlNumberStore _store;

    public ControlNumberAllocator(IControlNumberStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Prefers the store's atomic Advance; the read-then-write fallback has no guard against two
    /// callers reading the same value.
    /// </summary>
    public ControlNumbers Reserve(SubmissionIdentity identity)
    {
        var advanced = _store.Advance(identity);
        if (advanced is not null)
            return advanced;

        // A missing series is an error rather than starting at zero, so a first number is never
        // invented. With history of 41, the reservation is 42 on all three fields.
        var next = (_store.Read(identity)
                    ?? throw new InvalidOperationException(
                        $"No control number history for {identity}. " +
                        "Seed it with the last batch actually submitted before generating — " +
                        "never from a database copy, which may be stale.")).Next();
        // Persisted before returning, so a crash after this call skips a number instead of
        // re-issuing it.
        _store.Write(identity, next);
        return next;
    }

    /// <summary>
    /// Sets a series by hand. Only needed to start one deliberately or seed from a
    /// submission that was never recorded.
    ///
    /// With <paramref name="lowestAllowed"/> given, the seed may not go below it; otherwise
    /// it may not go below the numbers already issued.
    /// </summary>
    public void Seed(SubmissionIdentity identity, int lastSubmitted, int? lowestAllowed = null)
    {
        // Zero is accepted; Next then hands out 1.
        if (lastSubmitted < 0)
            throw new ArgumentOutOfRangeException(nameof(lastSubmitted), "A control number cannot be negative.");

        var existing = _store.Read(identity);

        // An explicit floor replaces the check against stored history, so with a floor the seed
        // may go below what the store holds.
        if (lowestAllowed is { } lowest)
        {
            // The message reports lowest + 1, so the floor is read as the last number sent, not
            // the next to send.
            if (lastSubmitted < lowest)
                throw new InvalidOperationException(
                    $"{identity} has already sent {lowest + 1}. Seeding back to {lastSubmitted} " +
                    "would re-issue a number the payer has been given.");

            _store.Write(identity, ControlNumbers.Aligned(lastSubmitted));
            return;
        }

        // Only TransactionSet is compared; seeding equal to the stored value is allowed and
        // rewrites all three aligned.
        if (existing is not null && lastSubmitted < existing.TransactionSet)
            throw new InvalidOperationException(
                $"{identity} has already issued {existing.TransactionSet}. " +
                $"Seeding back to {lastSubmitted} would re-issue numbers the payer may already have accepted.");

        _store.Write(identity, ControlNumbers.Aligned(lastSubmitted));
    }

    /// <summary>The numbers the next submission would use, without consuming them.</summary>
    public ControlNumbers? Peek(SubmissionIdentity identity) => _store.Read(identity)?.Next();
}
