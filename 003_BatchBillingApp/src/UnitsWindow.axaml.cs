/*
 * Shows one provider's batch as one row per client, with contract units set against the units
 * billed, and writes every typed change back to the agreement store. Load awaits the stored
 * agreements and builds a row from each tally. It subscribes OnRowChanged to every row, restores
 * the bookmarked client and then refreshes the summary. Each successful write also copies the
 * typed units onto the client's agreement in force, when a register was passed in. Bookmark writes
 * the selected client under the same key that Load reads back.
 */
using BatchBilling.App.Session;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Report;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BatchBilling.App;

/// <summary>
/// The units view: for each client in this batch, contract units against the units billed. The agreement
/// number, its start and end dates, the units a day and the contract units are typed; every other figure is
/// worked out from the rows. Every change writes straight away.
/// </summary>
public partial class UnitsWindow : Window, ILockBookmarkable
{
    internal const string ClientKey = "client";

    private readonly IClientAgreementStore _store;
    private readonly ClientRegisterService? _register;
    private readonly string _providerId;
    private readonly IReadOnlyList<PreviewLine> _lines;
    private readonly DateOnly _today;
    private readonly int _warnWithinDays;
    private readonly string? _at;

    private readonly ObservableCollection<UnitRow> _rows = [];

    public UnitsWindow(
        IClientAgreementStore store,
        string providerId,
        IReadOnlyList<PreviewLine> lines,
        int warnWithinDays,
        DateOnly today = default,
        string? at = null,
        ClientRegisterService? register = null)
    {
        InitializeComponent();
        _store = store;
        _register = register;
        _providerId = providerId;
        _lines = lines;
        _warnWithinDays = warnWithinDays;
        _at = at;
        // A default date means none was given, so the local date is used; passing a date fixes the
        // expiry and in-force checks to that day.
        _today = today == default ? DateOnly.FromDateTime(DateTime.Today) : today;

        Grid.ItemsSource = _rows;

        StoreText.Text = $"Contract units are kept in {store.Location}.";
        // Load is async void, so the constructor returns before any rows appear.
        Load();
    }

    private async void Load()
    {
        var stored = await Read();
        _rows.Clear();

        foreach (var tally in UnitTallies.By(_lines, stored, _today, _warnWithinDays))
        {
            var row = new UnitRow(
                tally,
                stored.TryGetValue(tally.ClientId, out var agreement) ? agreement : null,
                _today,
                _warnWithinDays);

            // The handler is attached before the row is added, so every later edit is written.
            row.PropertyChanged += OnRowChanged;
            _rows.Add(row);
        }

        var wanted = BookmarkText.Value(_at, ClientKey);
        if (wanted is not null)
        {
            // If no row has the bookmarked client, the selection is set to null.
            Grid.SelectedItem = _rows.FirstOrDefault(r => r.ClientId == wanted);
        }

        Summarize();
    }

    public string? Bookmark() => BookmarkText.Write((ClientKey, (Grid.SelectedItem as UnitRow)?.ClientId));

    private async Task<IReadOnlyDictionary<string, ClientAgreement>> Read()
    {
        try
        {
            return _store.For(_providerId);
        }
        catch (Exception e)
        {
            await Dialogs.ShowAsync(this, $"The service agreements could not be read. {e.Message}",
                "Batch Billing", DialogButtons.OK, DialogIcon.Warning);
            // On a failed read an empty map is returned, so every row is built with no stored
            // agreement.
            return new Dictionary<string, ClientAgreement>();
        }
    }

    private async void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not UnitRow row)
        {
            return;
        }

        // Only these typed fields cause a write; any other property notification from the row is
        // ignored.
        if (e.PropertyName is not (nameof(UnitRow.StartDate) or nameof(UnitRow.EndDate)
            or nameof(UnitRow.UnitsPerDayText) or nameof(UnitRow.ContractText)
            or nameof(UnitRow.AgreementNumber)))
        {
            return;
        }

        try
        {
            // A row with nothing typed deletes its stored agreement rather than saving a blank
            // one.
            if (row.IsEmpty)
            {
                _store.Remove(_providerId, row.ClientId);
            }
            else
            {
                _store.Save(row.Agreement(_providerId));
            }

            // This runs only after the store write succeeds; a failure in either is shown in the
            // dialog, and the summary is still refreshed.
            RecordUnitsOnTheAgreement(row);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAsync(this, $"That agreement could not be saved. {ex.Message}",
                "Batch Billing", DialogButtons.OK, DialogIcon.Warning);
        }

        Summarize();
    }

    /// <summary>
    /// Keeps the typed units on the agreement in force for the client, when there is a register to keep
    /// them in and they have changed.
    /// </summary>
    private void RecordUnitsOnTheAgreement(UnitRow row)
    {
        if (_register is null)
        {
            return;
        }

        var agreement = _register.Snapshot(_providerId).InForce(row.ClientId, _today);
        // The register write is skipped when no agreement is in force on that day or its units
        // already match.
        if (agreement is null || agreement.AuthorizedUnits == row.TypedUnits)
        {
            return;
        }

        _register.Save(agreement with { AuthorizedUnits = row.TypedUnits, UpdatedUtc = DateTimeOffset.UtcNow }, _today);
    }

    private void Summarize()
    {
        var unrecorded = _rows.Count(r => r.ContractUnits is null);
        var over = _rows.Count(r => r.OverContract);
        // Pending rows are left out, so with one row expiring and pending and one expiring only,
        // the count is 1.
        var expiring = _rows.Count(r => r.Expiring && !r.Pending);

        // Each warning line is added only when its count is above zero.
        Summary.Text =
            $"{_rows.Count} client(s)   " +
            $"{_rows.Sum(r => r.Billed)} unit(s) billed   " +
            $"{_rows.Sum(r => r.Hospital + r.Leave)} unit(s) hospital or leave   " +
            $"{_rows.Sum(r => r.NotServed)} unit(s) not served" +
            (expiring > 0 ? $"\n{expiring} agreement(s) end within {_warnWithinDays} day(s), or already have" : string.Empty) +
            (over > 0 ? $"\n{over} client(s) are being billed past their agreement" : string.Empty) +
            (unrecorded > 0 ? $"\n{unrecorded} client(s) have no agreement recorded" : string.Empty);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
