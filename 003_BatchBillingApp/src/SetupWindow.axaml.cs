using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Registration;

namespace BatchBilling.App;

/// <summary>
/// The first screen on a computer with no registration: Core's address and a setup code are sent to
/// Core, and what it issues is stored. <see cref="Enrolled"/> tells the caller, once closed, whether
/// that happened.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly RegistrationStore _store;
    private readonly EnrollmentClient _client;

    public bool Enrolled { get; private set; }

    public SetupWindow(RegistrationStore store, EnrollmentClient client)
    {
        InitializeComponent();
        _store = store;
        _client = client;
        Opened += (_, _) => AddressBox.Focus();
    }

    private async void OnSetUp(object? sender, RoutedEventArgs e)
    {
        var address = (AddressBox.Text ?? string.Empty).Trim();
        var code = (CodeBox.Text ?? string.Empty).Trim();

        // Only a web address can be sent to; anything else would fail inside the HTTP client with a
        // message that helps nobody.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            Problem.Text = "Enter Core's address in full, beginning with https://.";
            return;
        }
        if (code.Length == 0)
        {
            Problem.Text = "Enter the setup code.";
            return;
        }

        SetUpButton.IsEnabled = false;
        Problem.Text = "Working...";
        try
        {
            var result = await _client.EnrollAsync(address, code, Environment.MachineName);
            if (!result.Success || result.Response is not { } reply)
            {
                Problem.Text = result.Error;
                return;
            }

            var providers = reply.ProviderList();
            _store.Save(new StoredRegistration
            {
                // Core's reply names the API's address; the one typed here stands in if it does not.
                Registration = new BatchBilling.Licensing.Registration(
                    reply.ClientId,
                    string.IsNullOrWhiteSpace(reply.BaseUrl) ? address : reply.BaseUrl,
                    reply.TokenUrl,
                    reply.RegistrationExpiresUtc,
                    reply.RegistrationIssuedUtc,
                    LastCheckedUtc: DateTimeOffset.UtcNow),
                Provider = providers.FirstOrDefault(),
                Providers = providers,
                ClientSecret = reply.ClientSecret,
            });

            // Set before Close so whoever handles the window closing already sees it.
            Enrolled = true;
            Close();
        }
        catch (Exception ex)
        {
            // What the client does not put into words itself: a reply that is not JSON, or a
            // registration that cannot be stored here.
            Problem.Text = "This computer could not be set up: " + ex.Message;
        }
        finally
        {
            SetUpButton.IsEnabled = true;
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
