using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

/// <summary>
/// Says that something went wrong, what, and where the details were written. Built in code, so it
/// still opens when a window's markup is what failed to load.
/// </summary>
public sealed class ProblemWindow : Window
{
    public ProblemWindow(string message, bool fatal, string? logPath)
    {
        Title = "Batch Billing";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var close = new Button
        {
            Content = fatal ? "Close Batch Billing" : "Close",
            MinWidth = 120,
            Padding = new Thickness(12, 6),
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.Click += (_, _) => Close();

        var body = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = fatal ? "Batch Billing hit a problem and had to stop" : "Batch Billing hit a problem",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                },
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            },
        };
        // With no log written, no file is named.
        if (logPath is not null)
            body.Children.Add(new SelectableTextBlock
            {
                Text = "The details are in " + logPath,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#555555")),
            });
        body.Children.Add(close);
        Content = body;
    }
}
