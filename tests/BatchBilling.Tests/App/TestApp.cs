using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BatchBilling.Tests.App.TestApp))]
// The screens share the program's settings and shared folder, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BatchBilling.Tests.App;

/// <summary>The program's own App (its themes) on Avalonia's headless platform, for the screen tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BatchBilling.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
