using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App;

// The ONE place RateModel is mapped to a DataGrid row.
internal sealed class ModelRow : System.ComponentModel.INotifyPropertyChanged
{
    public ModelRow(RateModel model) { Model = model; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public RateModel Model { get; private set; }
    public string ModelId => Model.ModelId;
    public string Name    => Model.Name ?? "(unnamed)";
    public string Rate
    {
        get
        {
            // Rebuilt on every read, so the cell always reflects the current model's rate card.
            var card = Model.Build();
            var final = card.FinalUnitRate;
            // A missing final rate shows a dash instead of an empty cell.
            return final?.ToString("C2", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
        }
    }
    // Compact local day+month for the grid's "Last Saved" column.
    public string Updated => Model.UpdatedUtc.ToLocalTime().ToString("d MMM",System.Globalization.CultureInfo.CurrentCulture);
    // StatusText — the row's Status cell reads plainly: "Active" or "Archived".
    public string StatusText => Model.IsActive ? "Active" : "Archived";

    // Adopt a fresh Model snapshot in place + raise the dependent props.
    public void Follow(RateModel model)
    {
        // Swapping the snapshot keeps the same row object, so the grid updates cells without
        // replacing the row.
        Model = model;
        // ModelId is not raised; a followed snapshot is assumed to keep the same id.
        Changed(nameof(Name));
        Changed(nameof(Rate));
        Changed(nameof(Updated));
        Changed(nameof(StatusText));
    }
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

// One row of the breakdown card: a cell label, an itemized service, and its amount.
internal sealed record BreakdownRow(string Cell, string Label, string Amount);
