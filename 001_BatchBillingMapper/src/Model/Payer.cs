/*
 * Holds the billed payer's identity and address together with the receiver's identity, plus
 * qualifier and filler defaults that an object initializer may override; every required member
 * must be set when an instance is built.
 */
namespace BatchBilling.Mapper.Model;

public sealed record Payer
{
    public required string Name { get; init; }
    public required string Id { get; init; }
    public string IdQualifier { get; init; } = "PI";

    public required PostalAddress Address { get; init; }

    public required string ReceiverName { get; init; }
    public required string ReceiverId { get; init; }
    public string ReceiverIdQualifier { get; init; } = "46";

    public string InterchangeReceiverQualifier { get; init; } = "30";
    public string ServiceFacilityZipFiller { get; init; } = "9998";

    /// <summary>
    /// A static get-only property creates this one shared instance once; it sets no qualifier or
    /// filler, so all four keep their defaults.
    /// </summary>
    public static Payer MinnesotaDhs { get; } = new()
    {
        Name = "MN Department of Human Services",
        Id = "41-1674742",
        Address = new PostalAddress(
            Line1: "12 South Robert Street",
            Line2: null,
            City: "St. Paul",
            State: "MN",
            Zip: "55102"),

        ReceiverName = "MN Department of Human Services",
        ReceiverId = "41-1674742",
    };
}
