using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

/// <summary>
/// One styled, modal dialog for every screen, shown through <see cref="Screens.ShowTracked"/>, the same
/// entry point the screens use. While the operator is locked (see <see cref="OperatorActivity.IsLocked"/>)
/// a dialog is refused and answers what Escape would.
/// </summary>
public static class Dialogs
{
    private const string DefaultTitle = "Batch Billing";

    /// <summary>Show a dialog and return which button dismissed it (Escape counts as Cancel/No).</summary>
    /// <param name="evenWhenLocked">Show on top of the operator lock screen too, rather than being
    /// refused (which answers what Escape would).</param>
    public static async Task<DialogResult> ShowAsync(Window? owner, string message, string title = DefaultTitle,
        DialogButtons buttons = DialogButtons.OK, DialogIcon icon = DialogIcon.None, DialogResult? defaultResult = null,
        bool evenWhenLocked = false)
    {
        // Starts as the Escape answer, so closing the window by any route other than a button
        // click returns what Dismissed gives, not a half-set value.
        var result = Dismissed(buttons);

        // Refused dialogs return before any window is built, so nothing appears over the lock
        // screen unless evenWhenLocked is set.
        if (OperatorActivity.IsLocked && !evenWhenLocked)
            return result;

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            VerticalAlignment = VerticalAlignment.Center
        };

        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // With no icon the body holds only the text, leaving no empty gap before it.
        if (icon != DialogIcon.None)
            body.Children.Add(new TextBlock
            {
                Text = Glyph(icon),
                FontSize = 28,
                Foreground = new SolidColorBrush(Colour(icon)),
                VerticalAlignment = VerticalAlignment.Top
            });
        body.Children.Add(text);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // CenterOwner needs an owner, so an ownerless dialog centres on the screen.
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 20,
                Children = { body, row }
            }
        };

        void AddButton(string caption, DialogResult answer, bool isDefault = false, bool isCancel = false)
        {
            var button = new Button
            {
                Content = caption,
                MinWidth = 88,
                IsDefault = defaultResult is { } d ? d == answer : isDefault,
                IsCancel = isCancel
            };
            // The only place result changes; the lambda captures the local, so the value read
            // after the await is the clicked button's.
            button.Click += (_, _) => { result = answer; window.Close(); };
            row.Children.Add(button);
        }

        switch (buttons)
        {
            case DialogButtons.OKCancel:
                AddButton("OK", DialogResult.OK, isDefault: true);
                AddButton("Cancel", DialogResult.Cancel, isCancel: true);
                break;
            case DialogButtons.YesNo:
                AddButton("Yes", DialogResult.Yes, isDefault: true);
                AddButton("No", DialogResult.No, isCancel: true);
                break;
            case DialogButtons.YesNoCancel:
                AddButton("Yes", DialogResult.Yes, isDefault: true);
                // No is neither default nor cancel here; Escape goes to Cancel.
                AddButton("No", DialogResult.No);
                AddButton("Cancel", DialogResult.Cancel, isCancel: true);
                break;
            default:
                // With a lone OK button, Enter and Escape both press it, matching Dismissed's OK
                // answer for this layout.
                AddButton("OK", DialogResult.OK, isDefault: true, isCancel: true);
                break;
        }

        // With an owner the tracked show is awaited directly; without one it is not awaitable, so
        // Closed is used to wait instead.
        if (owner is not null)
            await Screens.ShowTracked(window, owner);
        else
        {
            // No owner: shown and signalled when it closes.
            var closed = new TaskCompletionSource();
            // Subscribed before showing so a close that happens at once is still observed;
            // TrySetResult tolerates a second Closed.
            window.Closed += (_, _) => closed.TrySetResult();
            Screens.ShowTracked(window);
            await closed.Task;
        }
        return result;
    }

    /// <summary>A single-button notice.</summary>
    public static Task InfoAsync(Window? owner, string message, string title = DefaultTitle) =>
        ShowAsync(owner, message, title, DialogButtons.OK, DialogIcon.Information, null);

    /// <summary>A single-button problem notice.</summary>
    public static Task WarnAsync(Window? owner, string message, string title = DefaultTitle) =>
        ShowAsync(owner, message, title, DialogButtons.OK, DialogIcon.Warning, null);

    /// <summary>What Escape (and closing the window another way) answers.</summary>
    private static DialogResult Dismissed(DialogButtons buttons) => buttons switch
    {
        DialogButtons.OKCancel or DialogButtons.YesNoCancel => DialogResult.Cancel,
        DialogButtons.YesNo => DialogResult.No,
        _ => DialogResult.OK
    };

    /// <summary>Plain-text stand-ins for an icon.</summary>
    private static string Glyph(DialogIcon icon) => icon switch
    {
        DialogIcon.Warning => "⚠",
        DialogIcon.Error => "✖",
        DialogIcon.Question => "?",
        _ => "ℹ"
    };

    /// <summary>Colours for the glyph.</summary>
    private static Color Colour(DialogIcon icon) => icon switch
    {
        DialogIcon.Warning => Color.Parse("#B26A00"),
        DialogIcon.Error => Color.Parse("#B00020"),
        _ => Color.Parse("#2A6DB0")
    };
}
