using System;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// One weekday on a service day sheet that was read and produced no claim, and why.
/// </summary>
public sealed record SkippedDay(DateOnly Day, string Reason);
