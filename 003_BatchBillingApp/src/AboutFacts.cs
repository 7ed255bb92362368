using BatchBilling.Data;

namespace BatchBilling.App;

/// <summary>The "About" dialog facts.</summary>
public sealed record AboutFacts(
    string Version,
    string? UpdateNote,
    string License,
    string LicenseDetail,
    string? BillingAs,
    string? SubmitterId,
    string DataFolder,
    string MapName,
    string OutputFolder,
    DiskProtection DiskProtection = default);
