using Avalonia.Controls;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App;

// RateWindow — create and maintain CUSTOMERS (Clients) and their MODELS.
public partial class RateWindow : Window, ILockBookmarkable
{
}

// One entry of the home selector: the home's id and the label shown for it.
internal sealed record HomeChoice(string Id, string Label)
{
    /// <summary>
    /// The selector shows this text, since a list item without a template renders its ToString.
    /// </summary>
    public override string ToString() => Label;
}

// One row of the All-clients grid: the client, its home's name and how many models it has.
internal sealed record ClientRow(RegisteredClient Client, string HomeName, int ModelCount)
{
    /// <summary>
    /// Exposes the display name as a plain property so the grid can bind to it.
    /// </summary>
    public string Name => Client.DisplayName;
}
