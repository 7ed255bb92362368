using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Session;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App;

/// <summary>
/// The provider's standing register.
/// </summary>
/// <remarks>
/// Every change is written to the store and the register is loaded again
/// before the window shows it, and a failure comes back as the store's
/// warning instead of vanishing.
///
/// <para><c>App/RegisterWindow.cs</c>, <c>public class RegisterWindow : Avalonia.Controls.Window</c>.</para>
/// </remarks>
public partial class RegisterWindow : Window, ILockBookmarkable
{
    /// <summary>
    /// Selects the grid's row whose id is the one wanted, if there is one.
    /// </summary>
    internal static void Reselect<T>(DataGrid grid, IEnumerable<T> rows, string? wanted, Func<T, string> id)
    {
        if (wanted is null)
        {
            return;
        };

        // The first row whose id matches wins. If the row is no longer in the list, the grid's
        // current selection is left as it is.
        var row = rows.FirstOrDefault(r => id(r) == wanted);
        if (row is not null)
        {
            grid.SelectedItem = row;
        };
    }

    private void SaveNewHome()
    {
        var home = HomeFromForm(RegisterId.New());
        _register.Save(home);
    }

    /// <summary>
    /// Deletes a billing line, once the provider has confirmed.
    /// </summary>
    /// <param name="sender">The control that raised the event.</param>
    /// <param name="e">The arguments that describe the event.</param>
    /// <remarks>
    /// <para><c>App/RegisterWindow.cs</c>, <c>private async void OnDeleteLine(object sender, Avalonia.Interactivity.RoutedEventArgs e)</c>.</para>
    /// </remarks>
    private async void OnDeleteLine(object? sender, RoutedEventArgs e)
    {
        var line = Current(Line(_lineId), "billing line");
        if (line is null)
        {
            return;
        };

        // The default answer is No, so pressing Enter on the prompt leaves the line in place.
        if (!await Sure("Delete this billing line permanently? This cannot be undone."))
        {
            return;
        };

        // The client id is looked up before the delete, while the agreement can still be found. If
        // no agreement matches, an empty string is passed rather than null.
        var ownerId = Agreement(line.AgreementId)?.ClientId ?? string.Empty;

        await Write(
            () => _register.RemoveLine(_providerId, line.LineId, ownerId, _today),
            "Billing line deleted.");
        // The selection is cleared even when the store declined the delete, because the result of
        // Write is not checked.
        _lineId = null;
    }

    /// <summary>
    /// What the line form says, dressed as the value for the given agreement;
    /// whether the line is active is kept from the recorded line.
    /// </summary>
    /// <param name="lineId">The id for this record.</param>
    /// <param name="agreementId">The agreement identifier.</param>
    /// <param name="parsed">The parsed units and rate.</param>
    /// <returns>The resulting <c>BillingLine</c>.</returns>
    /// <remarks>
    /// <para><c>App/RegisterWindow.cs</c>, <c>private BillingLine LineFromForm(string? lineId, string agreementId, (int Units, decimal Rate) parsed)</c>.</para>
    /// </remarks>
    private BillingLine LineFromForm(string? lineId, string agreementId, (int Units, decimal Rate) parsed)
    {
        return new BillingLine
        {
            ProviderId = _providerId,
            LineId = lineId,
            AgreementId = agreementId,
            ProcedureCode = Trim(LineProcedure),
            Modifier1 = Upper(LineMod1),
            Modifier2 = Upper(LineMod2),
            Modifier3 = Upper(LineMod3),
            Modifier4 = Upper(LineMod4),
            ProcedureDescription = Trim(LineDescription),
            DiagnosisCode = Trim(LineDiagnosis),
            UnitsPerDay = parsed.Units,
            Rate = parsed.Rate,
            IsActive = Line(lineId)?.IsActive ?? true,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };
    }

    private BillingLine? Line(string? lineId)
    {
        return lineId is null
            ? null
            : _snapshot.Lines.FirstOrDefault(l => l.LineId == lineId);
    }

    /// <summary>
    /// Checks the line form, warning the provider about what a claim cannot
    /// be built from.
    /// </summary>
    /// <returns>A task that resolves to the units and rate, or null if the form is not usable.</returns>
    private async Task<(int Units, decimal Rate)?> ReadLineForm()
    {
        // The checks run in the order procedure, diagnosis, units, rate. Only the first problem is
        // warned about, and null is returned at once.
        if (string.IsNullOrWhiteSpace(LineProcedure.Text))
        {
            await Dialogs.WarnAsync(this, "A billing line needs a procedure code.", "Batch Billing");
            return null;
        };
        if (string.IsNullOrWhiteSpace(LineDiagnosis.Text))
        {
            await Dialogs.WarnAsync(
                this,
                "A billing line needs a diagnosis code — every claim carries one, and the batch cannot be generated without it. Write it as it appears, with its full stop.",
                "Batch Billing");
            return null;
        };

        // Units are read with the invariant culture and must be at least 1. Zero, negatives and
        // decimals like "1.5" are refused.
        if (!int.TryParse(LineUnits.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units)
            || units < 1)
        {
            await Dialogs.WarnAsync(this, "Units a day must be a whole number, one or more.", "Batch Billing");
            return null;
        };
        // NumberStyles.Any with the invariant culture accepts a dot as the decimal point,
        // thousands commas and surrounding spaces, so "1,250.50" gives 1250.50. Zero is allowed,
        // and a negative rate is refused.
        if (!decimal.TryParse(LineRate.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
            || rate < 0m)
        {
            await Dialogs.WarnAsync(this, "The rate must be a number — what ONE unit costs, without a currency sign.", "Batch Billing");
            return null;
        };

        return (units, rate);
    }

    /// <summary>
    /// Creates in the register what the imported workbook holds that is not
    /// recorded here yet, once the provider has confirmed.
    /// </summary>
    /// <param name="sender">The control that raised the event.</param>
    /// <param name="e">The arguments that describe the event.</param>
    /// <remarks>
    /// <para><c>App/RegisterWindow.cs</c>, <c>private async void OnSeedFromWorkbook(object sender, Avalonia.Interactivity.RoutedEventArgs e)</c>.</para>
    /// </remarks>
    private async void OnSeedFromWorkbook(object? sender, RoutedEventArgs e)
    {
        if (_workbookRows.Count == 0)
        {
            await Dialogs.WarnAsync(this,
                "Import a workbook on the Import tab first. This then creates everything in it that is not recorded here yet.", "Batch Billing");
            return;
        };

        // The seed is built against the current snapshot, so only records missing from it are
        // offered. Nothing already recorded is passed back to the store.
        var seed = RegisterSeeding.FromRows(_workbookRows, _providerId, _snapshot, DateTimeOffset.UtcNow);
        if (seed.IsEmpty)
        {
            await Dialogs.InfoAsync(this,
                $"Everything in {_workbookName} is already recorded here. Nothing was added.", "Batch Billing");
            return;
        };

        // Notes are put below the question after a blank line. With no notes the question ends at
        // its last sentence.
        var detail = seed.Notes.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, seed.Notes);

        if (!await Sure(
                $"Create {seed.Summary()} from {_workbookName}?{Environment.NewLine}{Environment.NewLine}" +
                $"Nothing already recorded here is changed.{detail}"))
        {
            return;
        };

        // All four record kinds are written inside one Write call. If one save throws, the saves
        // before it have already run, the rest are skipped, and the register is not reloaded.
        await Write(() =>
        {
            // Homes go first, then clients, agreements and lines, so each record is saved after
            // any record of the kinds before it that the same seed created.
            foreach (var home in seed.Homes)
            {
                _register.Save(home);
            };
            foreach (var client in seed.Clients)
            {
                _register.Save(client);
            };
            foreach (var agreement in seed.Agreements)
            {
                _register.Save(agreement, _today);
            };
            foreach (var line in seed.Lines)
            {
                _register.Save(line, _today);
            };
        }, $"Created {seed.Summary()}.");
    }

    /// <summary>
    /// The one place a save happens — so a save the store declined is
    /// put before the provider as what it said, instead of the window
    /// reloading as if it had worked.
    /// </summary>
    /// <param name="write">The write.</param>
    /// <param name="said">The text to display as the result.</param>
    /// <returns>A task that resolves to true if the operation succeeded; otherwise false.</returns>
    private async Task<bool> Write(Action write, string said)
    {
        // Every store failure is caught here and turned into a warning. Load and the status
        // message run only after write returned, so a declined save never reloads the register as
        // if it had worked.
        try
        {
            write();
        }
        catch (Exception e)
        {
            await Dialogs.WarnAsync(this, $"That could not be saved. {e.Message}", "Batch Billing");
            return false;
        };

        // The register is read back from the store before the message is shown, so the window
        // shows what was actually kept, not what the form held.
        Load();
        Say(said);
        return true;
    }

    /// <summary>
    /// The record there is to work on, said out loud if there is none.
    /// </summary>
    /// <typeparam name="T">The type of the record, which must be a reference type.</typeparam>
    /// <param name="found">The found.</param>
    /// <param name="what">The what.</param>
    /// <returns>The resulting <c>T</c>.</returns>
    /// <remarks>
    /// <para><c>App/RegisterWindow.cs</c>, <c>private T? Current<T>(T? found, string what) where T : class</c>.</para>
    /// </remarks>
    private T? Current<T>(T? found, string what) where T : class
    {
        if (found is null)
        {
            Say($"Choose a {what} in the list first.");
        };
        return found;
    }

    private async Task<bool> Sure(string question)
    {
        var answer = await Dialogs.ShowAsync(
            this,
            question,
            "Batch Billing",
            DialogButtons.YesNo,
            DialogIcon.Warning,
            DialogResult.No);

        return answer == DialogResult.Yes;
    }

    private void Say(string what)
    {
        Status.Text = what;
    }

    private static string? Trim(TextBox box)
    {
        return Blank(box.Text);
    }

    private static string? Upper(TextBox box)
    {
        // Modifiers are trimmed and uppercased, so " gt " is stored as "GT". A blank box gives
        // null, not an empty string.
        return Blank(box.Text)?.ToUpperInvariant();
    }

    private static string? Blank(string? value)
    {
        // Whitespace-only text is stored as null, so a cleared field and an empty one are saved
        // the same way.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? Selected(ComboBox box)
    {
        return (box.SelectedItem as Choice)?.Id;
    }

    private static void Fill(ComboBox box, IReadOnlyList<Choice> choices, string? keep)
    {
        box.ItemsSource = choices;
        // If the kept id is gone from the new choices, the first choice is selected instead. If
        // the list is empty, nothing is selected.
        box.SelectedItem = choices.FirstOrDefault(c => c.Id == keep) ?? choices.FirstOrDefault();
    }

    private static void Choose(ComboBox box, string? id)
    {
        // When the box is bound to Choice items, an unknown or null id falls back to the first
        // choice. Plain items are left unchanged when nothing matches.
        if (box.ItemsSource is IEnumerable<Choice> choices)
        {
            box.SelectedItem = choices.FirstOrDefault(c => c.Id == id) ?? choices.FirstOrDefault();
            return;
        };

        // Otherwise the entries are plain items, matched on the text they show.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            // A null id only matches an item whose text is empty, using an exact, case-sensitive
            // comparison.
            if (string.Equals(item.Content?.ToString(), id ?? string.Empty, StringComparison.Ordinal))
            {
                box.SelectedItem = item;
                break;
            };
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
