using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

public partial class MainWindow
{
    /// <summary>The cell of the reason column: a picker over <see cref="ReasonChoice.All"/>
    /// bound to the row's <see cref="PreviewRow.Reason"/>, enabled only while the row is
    /// taken out.</summary>
    private static readonly FuncDataTemplate<PreviewRow> ReasonCellTemplate = new((_, _) =>
    {
        ComboBox box = new();
        box.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(nameof(PreviewRow.Reason)) { Mode = BindingMode.TwoWay });
        box.ItemsSource = ReasonChoice.All;
        // The items are ReasonChoice records. This makes SelectedValue their StrikeReason, so it
        // compares directly with the row's Reason.
        box.SelectedValueBinding = new Binding(nameof(ReasonChoice.Value));
        box.DisplayMemberBinding = new Binding(nameof(ReasonChoice.Label));
        // This follows CanExplain, which Included announces, so the picker turns on as soon as the
        // row is unticked.
        box.Bind(InputElement.IsEnabledProperty, new Binding(nameof(PreviewRow.CanExplain)));
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.VerticalAlignment = VerticalAlignment.Center;
        return box;
    });
}
