using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BatchBilling.App.Support;

/// <summary>
/// A message that needs no Avalonia: the system's own message box on Windows; elsewhere the text goes
/// to standard error, and to zenity or xmessage when one is installed. Never throws.
/// </summary>
public static class NativeMessage
{
    public static void Show(string title, string text)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                MessageBoxW(IntPtr.Zero, text, title, MessageBoxIconError);
                return;
            }

            Console.Error.WriteLine(title + Environment.NewLine + text);
            // Each is tried in turn; one that is not installed fails to start.
            if (!Run("zenity", "--error", "--no-markup", "--title", title, "--text", text))
                Run("xmessage", "-center", title + "\n\n" + text);
        }
        catch (Exception)
        {
        }
    }

    private const uint MessageBoxIconError = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    private static bool Run(string program, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return false;
            // Waits as a message box would, until it is dismissed.
            process.WaitForExit();
            // zenity answers 1 when its box is closed rather than confirmed.
            return process.ExitCode is 0 or 1;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
