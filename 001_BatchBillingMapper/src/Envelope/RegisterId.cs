using System.Globalization;

namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// One identifier scheme, shared by the Register, the Mapper and the X12 generator.
///
/// Row ids are emitted as lower-case guids without hyphens.
/// </summary>
public static class RegisterId
{
    /// <summary>A fresh, canonical row id.</summary>
    public static string New() => Guid.NewGuid().ToString("n");

    /// <summary>A service day as it appears on the 837 and in the backup (<c>yyyy-MM-dd</c>).</summary>
    public static string? Day(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
