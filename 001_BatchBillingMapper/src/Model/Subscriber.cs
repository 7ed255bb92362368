using System.Collections.Generic;

namespace BatchBilling.Mapper.Model;

/// <summary>
/// One person to bill, and the visits owed for them.
/// </summary>
public sealed record Subscriber
{
    /// <summary>
    /// The partitioning key - the client identifier assigned to this person.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// The subscriber's demographics - name, date of birth, address, MA and agreement numbers.
    /// </summary>
    public required RowRecord Details { get; init; }

    /// <summary>The claims for this subscriber.</summary>
    public required IReadOnlyList<Claim> Claims { get; init; }
}
