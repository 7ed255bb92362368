using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

/// <summary>
/// Asks the operator's e-mail and password. It only collects them: the caller signs in at Core and
/// says how that went. Closes with true when both were given.
/// </summary>
public sealed class SignInWindow : Window
{
    private readonly TextBox _email = new() { Padding = new Thickness(6) };
    private readonly SecretBox _password = new() { PasswordChar = '●', Padding = new Thickness(6) };
    private readonly TextBlock _problem = new() { Foreground = new SolidColorBrush(Color.Parse("#B22222")), TextWrapping = TextWrapping.Wrap };

    public string Email => _email.Text?.Trim() ?? string.Empty;

    public string Password => _password.Text ?? string.Empty;

    public SignInWindow()
    {
        Title = "Batch Billing — sign in";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cancel = new Button { Content = "Cancel", MinWidth = 100, IsCancel = true };
        cancel.Click += (_, _) => Close(false);
        var signIn = new Button { Content = "Sign in", MinWidth = 120, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        signIn.Click += (_, _) =>
        {
            // Both are needed; the window stays open and says so rather than sending half a sign-in.
            if (Email.Length == 0 || Password.Length == 0)
                _problem.Text = "Enter your e-mail and your password.";
            else
                Close(true);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Sign in with your Core e-mail and password.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
                new TextBlock { Text = "E-mail" },
                _email,
                new TextBlock { Text = "Password", Margin = new Thickness(0, 6, 0, 0) },
                _password,
                _problem,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { cancel, signIn }
                }
            }
        };
        Opened += (_, _) => _email.Focus();
    }
}
