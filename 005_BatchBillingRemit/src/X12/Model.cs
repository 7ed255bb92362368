using System;

namespace BatchBilling.Remit.X12;

/// <summary>One CAS adjustment: its group, reason, amount and quantity.</summary>
/// <param name="Group">CAS01, the group code (CO, PR, OA, PI, CR).</param>
/// <param name="Reason">CAS02, the claim adjustment reason code (CARC).</param>
/// <param name="Amount">The adjustment amount.</param>
/// <param name="Quantity">The units when the adjustment is per-unit; otherwise null.</param>
public sealed record Adjustment(string Group, string Reason, decimal Amount, decimal? Quantity);

/// <summary>A PER contact on a party, with its numbers keyed by communication number qualifier
/// (TE, FX, EM, ...).</summary>
/// <param name="Function">PER01, the contact function code.</param>
/// <param name="Name">PER02, the contact name.</param>
/// <param name="Numbers">Communication number qualifier to number.</param>
public sealed record Contact(string Function, string Name, IReadOnlyDictionary<string, string> Numbers);

/// <summary>A payer or payee party: its name, identifier, address, REF segments and PER contacts.</summary>
public sealed class Party
{
    /// <summary>The party's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The identification code qualifier, or "".</summary>
    public string IdQualifier { get; set; } = "";

    /// <summary>The party's identifier.</summary>
    public string Id { get; set; } = "";

    /// <summary>Street address lines.</summary>
    public IReadOnlyList<string> Address { get; set; } = Array.Empty<string>();

    /// <summary>
    /// City from the party's address. It stays empty when no address was read.
    /// </summary>
    public string City { get; set; } = "";

    /// <summary>
    /// State code from the party's address. It stays empty when no address was read.
    /// </summary>
    public string State { get; set; } = "";

    /// <summary>
    /// Postal code from the party's address. It stays empty when no address was read.
    /// </summary>
    public string Zip { get; set; } = "";

    /// <summary>True when the party carries a name.</summary>
    public bool IsPresent => Name.Length > 0;

    /// <summary>REF segments scoped to this party.</summary>
    public Bucket<string> Refs { get; } = new Bucket<string>();

    /// <summary>PER contacts scoped to this party, in document order.</summary>
    public List<Contact> Contacts { get; } = new List<Contact>();
}

/// <summary>One service line: an SVC with its adjustments, REF/DTM/AMT/QTY detail and any remark codes
/// routed to it.</summary>
public sealed class ServiceLine
{
    /// <summary>
    /// Starts a line from its SVC. Every collection begins empty and is filled as later segments
    /// are routed to this line.
    /// </summary>
    public ServiceLine(Segment svc)
    {
        Svc = svc;
    }

    /// <summary>The SVC segment itself.</summary>
    public Segment Svc { get; }

    /// <summary>Adjustments collected from CAS segments, in order.</summary>
    public List<Adjustment> Adjustments { get; } = new List<Adjustment>();

    /// <summary>Name segments keyed by qualifier; the last one wins.</summary>
    public Dictionary<string, Segment> Names { get; } = new Dictionary<string, Segment>(StringComparer.Ordinal);

    /// <summary>All REF segments; callers pick by qualifier.</summary>
    public Bucket<string> Refs { get; } = new Bucket<string>();

    /// <summary>DTMs keyed DTM01.</summary>
    public Bucket<string> Dates { get; } = new Bucket<string>();

    /// <summary>AMT segments keyed AMT01.</summary>
    public Bucket<decimal?> Amounts { get; } = new Bucket<decimal?>();

    /// <summary>QTY segments keyed QTY01, value QTY02.</summary>
    public Bucket<decimal?> Quantities { get; } = new Bucket<decimal?>();

    /// <summary>Remark codes routed to this line: (subsystem or "", code).</summary>
    public List<(string Subsystem, string Code)> Remarks { get; } = new List<(string Subsystem, string Code)>();
}

/// <summary>One CLP loop: the claim, every claim-scoped segment routed here, and its service lines.</summary>
public sealed class RemitClaim
{
    /// <summary>
    /// Starts a claim from its CLP. Every collection begins empty, and MOA and MIA stay null until
    /// routed.
    /// </summary>
    public RemitClaim(Segment clp)
    {
        Clp = clp;
    }

    /// <summary>The CLP segment itself.</summary>
    public Segment Clp { get; }

    /// <summary>CAS segments attached to the claim (after CLP, before the first SVC), pooled.</summary>
    public List<Adjustment> Adjustments { get; } = new List<Adjustment>();

    /// <summary>The claim's MOA segment, or null.</summary>
    public Segment? Moa { get; set; }

    /// <summary>The claim's MIA segment, or null.</summary>
    public Segment? Mia { get; set; }

    /// <summary>Claim-level name segments keyed by qualifier; the last one wins.</summary>
    public Dictionary<string, Segment> Names { get; } = new Dictionary<string, Segment>(StringComparer.Ordinal);

    /// <summary>All claim-level REF segments; callers pick by qualifier.</summary>
    public Bucket<string> Refs { get; } = new Bucket<string>();

    /// <summary>Claim-level DTMs keyed DTM01.</summary>
    public Bucket<string> Dates { get; } = new Bucket<string>();

    /// <summary>Claim-level AMTs keyed AMT01.</summary>
    public Bucket<decimal?> Amounts { get; } = new Bucket<decimal?>();

    /// <summary>Claim-level QTYs keyed QTY01.</summary>
    public Bucket<decimal?> Quantities { get; } = new Bucket<decimal?>();

    /// <summary>Claim-level PER contacts that are not inside a service line.</summary>
    public List<Contact> Contacts { get; } = new List<Contact>();

    /// <summary>SVC loops, in claim order.</summary>
    public List<ServiceLine> Services { get; } = new List<ServiceLine>();
}

/// <summary>One ST/SE transaction set: the payment header (BPR/TRN/CUR), the payer, the payee and its
/// claims.</summary>
public sealed class Transaction
{
    /// <summary>
    /// Source and ST02 are fixed at construction so that every finding raised for this set can name
    /// them. All the other parts are filled in afterwards.
    /// </summary>
    public Transaction(string source, string stControl)
    {
        Source = source;
        StControl = stControl;
    }

    /// <summary>The source recorded on findings.</summary>
    public string Source { get; }

    /// <summary>ST02, for findings.</summary>
    public string StControl { get; }

    /// <summary>BPR segment.</summary>
    public Segment? Bpr { get; set; }

    /// <summary>TRN segment.</summary>
    public Segment? Trn { get; set; }

    /// <summary>CUR segment.</summary>
    public Segment? Cur { get; set; }

    /// <summary>The delimiters this set was parsed with.</summary>
    public Delimiters Delimiters { get; set; }

    /// <summary>The payer (loop 1000A) and its REFs/PERs.</summary>
    public Party Payer { get; } = new Party();

    /// <summary>The payee (loop 1000B) and its REFs/PERs.</summary>
    public Party Payee { get; } = new Party();

    /// <summary>Transaction-level REFs.</summary>
    public Bucket<string> Refs { get; } = new Bucket<string>();

    /// <summary>Transaction-level DTMs keyed DTM01.</summary>
    public Bucket<string> Dates { get; } = new Bucket<string>();

    /// <summary>Transaction-level AMTs keyed AMT01.</summary>
    public Bucket<decimal?> Amounts { get; } = new Bucket<decimal?>();

    /// <summary>Transaction-level QTYs keyed QTY01.</summary>
    public Bucket<decimal?> Quantities { get; } = new Bucket<decimal?>();

    /// <summary>Claims, in document order.</summary>
    public List<RemitClaim> Claims { get; } = new List<RemitClaim>();

    /// <summary>Whole-transaction PLB segments.</summary>
    public List<Segment> ProviderAdjustments { get; } = new List<Segment>();
}

/// <summary>The result of parsing an X12 remittance: one <see cref="Transaction"/> per ST/SE set in
/// document order plus every finding.</summary>
public sealed record ParseResult(IReadOnlyList<Transaction> Transactions, Findings.FindingList Findings);
