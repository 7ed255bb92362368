using System.Text.Json;

namespace BatchBilling.App.Session;

/// <summary>
/// Remembers where the insurance map is, so nobody has to find it again every month.
/// </summary>
/// <remarks>
/// Saved under %APPDATA% as plain JSON: it holds a path, not secrets, and it is read once at
/// startup. A corrupt or missing file is not an error, because the consequence of losing it is
/// only that someone is asked again.
/// </remarks>
public sealed class AppSettings
{
  /// <summary>
  /// Per user, unlike the update notes, which go under ProgramData for all users.
  /// </summary>
  private static readonly string Path = System.IO.Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchBilling", "settings.json");

  public string? MapPath { get; set; }

  /// <remarks>
  /// Not read any more. The provider's details come from the license, so a name the office
  /// chose here could only disagree with the invoice.
  /// </remarks>
  [Obsolete("Provider details come from the license. Nothing should read this.")]
  public string? ProviderPath { get; set; }

  /// <remarks>
  /// Null means "next to the billing data".
  /// </remarks>
  public string? OutputDirectory { get; set; }

  /// <summary>
  /// When the "disk is not encrypted" notice was shown. It is shown once; null means not yet.
  /// </summary>
  public DateTimeOffset? DiskWarningShownUtc { get; set; }

  /// <summary>
  /// The main window's last normal size, device-independent pixels; null until it has closed once.
  /// </summary>
  public double? WindowWidth { get; set; }

  public double? WindowHeight { get; set; }

  /// <summary>
  /// How many days before an agreement runs out it is warned about.
  /// </summary>
  public int AgreementWarningDays { get; set; } = 30;

  /// <summary>
  /// A missing file, an unreadable one or JSON that does not match all fall back to defaults,
  /// including 30 warning days.
  /// </summary>
  public static AppSettings Load()
  {
    try
    {
      // A file containing just "null" deserializes to null and is also replaced by defaults.
      return !File.Exists(Path)
        ? new AppSettings()
        : JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path)) ?? new AppSettings();
    }
    catch (Exception)
    {
      return new AppSettings();
    }
  }

  public void Save()
  {
    try
    {
      // Creates the BatchBilling folder on first save, because Load never does.
      var directory = System.IO.Path.GetDirectoryName(Path);

      if (!string.IsNullOrEmpty(directory))
      {
        Directory.CreateDirectory(directory);
      }

      // Written straight over the old file, so a failure part way can leave it corrupt, which Load
      // then treats as missing.
      File.WriteAllText(Path, JsonSerializer.Serialize(this));
    }
    catch (Exception)
    {
      // The settings are a convenience, not the program. Failing to save them must never
      // stop someone generating a file.
    }
  }
}
