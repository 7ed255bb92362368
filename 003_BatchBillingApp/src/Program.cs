using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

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
            // The window system's loop has ended, so it runs again for as long as the Problem window is open.
            if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
                    .OfType<ProblemWindow>().LastOrDefault() is { } problem)
            {
                using var closed = new CancellationTokenSource();
                problem.Closed += (_, _) => closed.Cancel();
                Dispatcher.UIThread.MainLoop(closed.Token);
            }
            return 1;
        }
    }

    /// <summary>Also what the designer calls.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
