using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Group;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App.Session;

/// <summary>
/// What the worker hands back after writing a batch. A plain record, so the page can show it
/// without knowing how it was written.
/// </summary>
public sealed record GeneratedFile(
  BillingMonth Month,
  string Path,
  ControlNumbers Numbers,
  AssembledBatch Batch,
  IReadOnlyList<StruckDay> StruckRows,
  string? CopyPath,
  string? CopyProblem,
  string? NotBilledPath,
  string? NotBilledProblem,
  int NotBilledCount);
