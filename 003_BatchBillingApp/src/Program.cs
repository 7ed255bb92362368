using System;
using Avalonia;

namespace BatchBilling.App;

internal static class Program
{
    /// <summary>Starts the window system; a failure before any window can say so goes to the startup report.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            App.ReportStartupFailure(ex);
            return 1;
        }
    }

    /// <summary>Also what the designer calls.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
