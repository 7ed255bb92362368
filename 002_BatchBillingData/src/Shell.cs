/*
 * Builds per-desktop commands that open a target or show a file in its folder, then starts them as
 * processes. Open and Reveal pick the desktop from the running OS, while OpenCommand and
 * RevealCommand take it as an argument and only build the command.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BatchBilling.Data;

public readonly record struct ShellCommand(string FileName, string Arguments, bool UseShellExecute);

public static class Shell
{
    public enum Desktop { Windows, MacOS, Linux }

    public static Desktop Current =>
        OperatingSystem.IsWindows() ? Desktop.Windows :
        OperatingSystem.IsMacOS() ? Desktop.MacOS :
        Desktop.Linux;

    public static void Open(string target) => Start(OpenCommand(target, Current));

    public static void Reveal(string path) => Start(RevealCommand(path, Current));

    public static ShellCommand OpenCommand(string target, Desktop on) => on switch
    {
        Desktop.Windows => new ShellCommand(target, string.Empty, UseShellExecute: true),
        Desktop.MacOS => new ShellCommand("open", Quote(target), UseShellExecute: false),
        _ => new ShellCommand("xdg-open", Quote(target), UseShellExecute: false),
    };

    /// <summary>
    /// On Linux, xdg-open gets the containing folder, so the file itself is not selected.
    /// </summary>
    public static ShellCommand RevealCommand(string path, Desktop on) => on switch
    {
        Desktop.Windows => new ShellCommand("explorer.exe", "/select," + Quote(path), UseShellExecute: true),
        Desktop.MacOS => new ShellCommand("open", "-R " + Quote(path), UseShellExecute: false),
        _ => new ShellCommand("xdg-open", Quote(ContainingFolder(path)), UseShellExecute: false),
    };

    /// <summary>
    /// Cuts at the last slash or backslash, so "/tmp/a.txt" gives "/tmp". With no separator, or one
    /// only at index 0, the path comes back unchanged.
    /// </summary>
    private static string ContainingFolder(string path)
    {
        var separator = path.LastIndexOfAny(['/', '\\']);
        return separator > 0 ? path[..separator] : path;
    }

    /// <summary>
    /// Wraps the value in double quotes, escaping each inner quote and doubling the backslashes
    /// just before it, so a"b becomes "a\"b". Null becomes "".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + Regex.Replace(value ?? string.Empty, "(\\\\*)\"", "$1$1\\\"") + "\"";

    private static void Start(ShellCommand command) => Process.Start(new ProcessStartInfo
    {
        FileName = command.FileName,
        Arguments = command.Arguments,
        UseShellExecute = command.UseShellExecute,
    });
}
