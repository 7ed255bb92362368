using System.Management;

using BatchBilling.Data;

namespace BatchBilling.App;

/// <summary>
/// Reads how the drive holding a path is protected by BitLocker.
/// </summary>
/// <remarks>
/// The WMI namespace <c>ROOT\CIMV2\Security\MicrosoftVolumeEncryption</c> holds <c>Win32_EncryptableVolume</c>
/// instances carrying <c>DriveLetter</c> and <c>ProtectionStatus</c>. The status is compared to the values
/// the WMI provider defines (0 off, 1 on).
/// </remarks>
public static class DiskEncryptionProbe
{
    /// <summary>The protection state of the volume holding <paramref name="path"/>.</summary>
    public static DiskProtection For(string path)
    {
        // The WMI provider exists only on Windows, so other platforms report Unknown without trying.
        if (!OperatingSystem.IsWindows())
            return DiskProtection.Unknown;

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // Paths with no drive letter, such as UNC shares or non-Windows roots, have no
            // BitLocker volume to query.
            if (string.IsNullOrWhiteSpace(root) || !root.Contains(':'))
                return DiskProtection.Unknown;
            // Keeps the letter and colon, e.g. "C:\" becomes "C:", the form DriveLetter is
            // compared with.
            var drive = root[..2];

            var scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            var query = new ObjectQuery(
                $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive.Replace("'", "")}'");
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();

            foreach (ManagementBaseObject volume in results)
                using (volume)
                {
                    // Only the first matching volume is read; a status outside 0 and 1 is reported
                    // as Unknown, not guessed as on or off.
                    return Convert.ToInt32(volume["ProtectionStatus"]) switch
                    {
                        0 => DiskProtection.Off,
                        1 => DiskProtection.On,
                        _ => DiskProtection.Unknown
                    };
                }

            // No BitLocker volume entry for the drive.
            return DiskProtection.Unknown;
        }
        catch (Exception)
        {
            // WMI unavailable, no BitLocker provider or access denied: Unknown rather than a guessed Off.
            return DiskProtection.Unknown;
        }
    }
}
