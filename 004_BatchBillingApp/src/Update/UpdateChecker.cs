/*
 * Carries the result of an update check: UpdateInfo holds one offered release's fields, all
 * nullable, and UpdateCheck pairs an outcome with either that release or an error text, built
 * through its factory methods.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchBilling.App.Update;

public sealed class UpdateInfo
{
    public string? Version { get; set; }
    public string? File { get; set; }
    public string? Sha256 { get; set; }
    public DateTime? Released { get; set; }
    public List<string>? Notes { get; set; }
}

public sealed record UpdateCheck(
    UpdateCheckOutcome Outcome,
    UpdateInfo? Update = null,
    string? Error = null
)
{
    /// <summary>
    /// Both conditions must hold: an Available outcome whose Update is null still reports false.
    /// </summary>
    public bool IsAvailable => Outcome == UpdateCheckOutcome.Available && Update is not null;

    public static UpdateCheck UpToDate() => new(UpdateCheckOutcome.UpToDate);
    public static UpdateCheck Available(UpdateInfo update) => new(UpdateCheckOutcome.Available, update);
    public static UpdateCheck Failed(string error) => new(UpdateCheckOutcome.Failed, Error: error);
}
