using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;

namespace BatchBilling.App;

/// <summary>
/// A <see cref="TextBox"/> styled like a plain text box whose automation peer lets UI-automation
/// helpers set its contents but never read them back.
/// </summary>
public class SecretBox : TextBox
{
    /// <summary>
    /// Keeps the stock text box theme, since a subclass would otherwise look up styles under its
    /// own type and match none.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(TextBox);

    protected override AutomationPeer OnCreateAutomationPeer() => new SecretBoxAutomationPeer(this);
}

/// <summary>
/// Reports an empty <see cref="IValueProvider.Value"/> so the secret is never read through
/// UI automation, while <see cref="IValueProvider.SetValue"/> still writes the text unless the
/// box is read-only.
/// </summary>
internal sealed class SecretBoxAutomationPeer : TextBoxAutomationPeer, IValueProvider
{
    private readonly TextBox _owner;

    public SecretBoxAutomationPeer(TextBox owner) : base(owner) => _owner = owner;

    bool IValueProvider.IsReadOnly => _owner.IsReadOnly;

    /// <summary>
    /// Always empty, whatever the box holds, so automation clients never see the text.
    /// </summary>
    string IValueProvider.Value => string.Empty;

    void IValueProvider.SetValue(string value)
    {
        // A read-only box ignores automation writes, matching what IsReadOnly reports to clients.
        if (_owner.IsReadOnly)
            return;
        _owner.Text = value;
    }
}
