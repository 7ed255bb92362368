using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BatchBilling.Tests.App.TestApp))]

namespace BatchBilling.Tests.App;

/// <summary>The program's own App (its themes) on Avalonia's headless platform, for the screen tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BatchBilling.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
