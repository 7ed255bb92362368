using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BatchBilling.App;
using BatchBilling.App.Registration;

namespace BatchBilling.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Opens_with_its_tabs_and_Generate_off_without_a_registration()
    {
        var dir = Directory.CreateTempSubdirectory("bb-main-").FullName;
        var window = new MainWindow(new RegistrationStore(Path.Combine(dir, "registration.dat")));
        window.Show();

        var tabs = window.FindControl<TabControl>("Tabs")!;
        Assert.Equal(3, tabs.ItemCount);
        var generate = window.FindControl<Button>("GenerateButton")!;
        Assert.False(generate.IsEnabled);
        Assert.Contains("registration", ToolTip.GetTip(generate) as string);
        window.Close();
    }
}
