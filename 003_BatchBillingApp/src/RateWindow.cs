/*
 * Edits one client's rate model at a time. Form boxes are read back into an immutable model
 * record, the model's breakdown is rebuilt and shown, and a save is put off until typing pauses.
 * Recalculate swaps in a new _editing record built by FromForm, Render fills the breakdown grid
 * and headline texts, and ShowDerived explains a few figures from the model rather than from the
 * boxes. The new, copy, archive and delete commands each call Flush first, so a waiting edit is
 * written before the store changes. They then write through Write and call Reload, which re-reads
 * the store and reselects a model; _loading is raised while that selection is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BatchBilling.App;

/// <summary>
/// Where rates are built, one client at a time.
/// </summary>
public partial class RateWindow : Window, ILockBookmarkable
{
    /// <summary>How long a keystroke counts as still being typed.</summary>
    static readonly TimeSpan SaveAfter = TimeSpan.FromMilliseconds(500);

    /// <summary>Everything on the form is read back into the model.</summary>
    void Recalculate()
    {
        // Nothing is read back while _loading is set, as it is during Reload's selection change,
        // or when no model is open, since there is nothing to write into.
        if (_loading || _editing is null)
        {
            return;
        }

        // The record is replaced, not changed in place, so Flush saves whichever _editing is
        // current when it runs; a blank name becomes null through Blank, and UpdatedUtc is
        // restamped on every recalculation.
        _editing = _editing with
        {
            Name = Blank(ModelName.Text),
            FrameworkKey = _editing.FrameworkKey,
            Inputs = FromForm(_editing.Inputs),
            Staffing = _pattern,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

        // The breakdown is rebuilt from the new record before the save timer is restarted, so the
        // screen always reflects the latest read, even if the save is still waiting.
        Render(_editing.Build());
        Schedule();
    }

    /// <summary>
    /// Each field comes from its box, keeping the previous value when the box fails to parse; an
    /// empty box reads as 0, except for counts, which also keep the previous value below 1, so a
    /// capacity typed as 0 stays at its earlier value. With no county picked the literal "Select
    /// County" is stored, and the customization and transport amounts are looked up by list
    /// position in the framework's constants.
    /// </summary>
    RateInputs FromForm(RateInputs previous)
    {
        // Entered as whole numbers so nobody has to remember that a rate is
        // stored as 0.34.
        return previous with
        {
            CountyName = CountyBox.SelectedItem as string ?? "Select County",
            LicensedCapacity = Count(CapacityBox, previous.LicensedCapacity),

            BaseWage = Number(BaseWage, previous.BaseWage),
            CompetitiveWorkforceFactor = Fraction(Cwf, previous.CompetitiveWorkforceFactor),
            OvernightWage = Number(OvernightWage, previous.OvernightWage),
            IndividualAsleepWage = Number(IndividualAsleepWage, previous.IndividualAsleepWage),
            SupervisionWage = Number(SupervisionWage, previous.SupervisionWage),
            SupervisionPercent = Fraction(SupervisionPercent, previous.SupervisionPercent),
            RegisteredNurseWage = Number(RnWage, previous.RegisteredNurseWage),
            LicensedPracticalNurseWage = Number(LpnWage, previous.LicensedPracticalNurseWage),
            ReliefPercent = Fraction(ReliefPercent, previous.ReliefPercent),

            Staffing = _pattern.Averages,
            DayHours = new DayHours
            {
                RegularlyHome = new RegularlyHomeHours
                {
                    HoursPerWeek = Number(DayRegularHours, previous.DayHours.RegularlyHome.HoursPerWeek),
                    ResidentsHomeInTheDay
                        = Count(DayRegularResidents, previous.DayHours.RegularlyHome.ResidentsHomeInTheDay),
                },
                NotRegularlyHome = new NotRegularlyHomeHours
                {
                    UnexpectedDaysPerYear
                        = Number(DayUnexpectedDays, previous.DayHours.NotRegularlyHome.UnexpectedDaysPerYear),
                    HoursPerOccurrence
                        = Number(DayUnexpectedHours, previous.DayHours.NotRegularlyHome.HoursPerOccurrence),
                    ServiceDaysPerYear
                        = Number(DayUnexpectedServiceDays, previous.DayHours.NotRegularlyHome.ServiceDaysPerYear),
                },
            },
            IndividualRemoteHours = Number(IndividualRemoteHours, previous.IndividualRemoteHours),
            RequiresAwakeOvernight = AwakeOvernight.IsChecked ?? false,
            ResidentsRequiringAwakeOvernight
                = Count(AwakeOvernightResidents, previous.ResidentsRequiringAwakeOvernight),

            CustomizationHourlyAddOn = CustomizationBox.SelectedIndex >= 0
                ? _framework.Constants.CustomizationOptions[CustomizationBox.SelectedIndex].HourlyAddOn
                : previous.CustomizationHourlyAddOn,

            TaxesAndWorkersComp = Fraction(TaxesPercent, previous.TaxesAndWorkersComp),
            OtherBenefits = Fraction(BenefitsPercent, previous.OtherBenefits),
            TransportationAnnual = TransportBox.SelectedIndex >= 0
                ? _framework.Constants.TransportOptions[TransportBox.SelectedIndex].AnnualAmount
                : previous.TransportationAnnual,
            GeneralAndAdministrative = Fraction(GaPercent, previous.GeneralAndAdministrative),
            ProgramSupport = Fraction(ProgramSupportPercent, previous.ProgramSupport),
            UtilizationAndAbsence = Fraction(UtilizationPercent, previous.UtilizationAndAbsence),
            ProgramSupportAnnual = Number(ProgramSupportAnnual, previous.ProgramSupportAnnual),

            BudgetNeutralityFactor = Number(BudgetNeutrality, previous.BudgetNeutralityFactor),
            DaysPerYear = Number(DaysPerYear, previous.DaysPerYear),
        };
    }

    void Render(RateBreakdown? breakdown)
    {
        // Cleared first on every render so rows from the previous model or the previous keystroke
        // never pile up.
        _breakdown.Clear();

        // A null breakdown blanks the headline, region, spine and derived notes and leaves only
        // the prompt to pick a client.
        if (breakdown is null)
        {
            RateText.Text = string.Empty;
            RateNote.Text = "Choose a client on the left, then New model.";
            RegionText.Text = string.Empty;
            SpineText.Text = string.Empty;
            ClearDerived();
            return;
        }

        // Hours lines show up to three decimals with " hr" (7.5 shows as "7.5 hr"); every other
        // line is shown as currency.
        foreach (RateLine line in breakdown.Lines)
        {
            _breakdown.Add(new BreakdownRow(
                line.Cell,
                line.Label,
                line.IsHours ? $"{line.Amount:0.###} hr" : Money(line.Amount)));
        }

        // The fixed summary rows follow the itemised lines, each labelled with its cell reference
        // so it can be matched against the worksheet.
        _breakdown.Add(new BreakdownRow("D10", "Employee related expenses", Money(breakdown.EmployeeRelated)));
        _breakdown.Add(new BreakdownRow("D13", "Transportation, a day", Money(breakdown.TransportationDaily)));
        _breakdown.Add(new BreakdownRow("D16", "Client programming and supports, a day", Money(breakdown.ProgramSupportDaily)));
        _breakdown.Add(new BreakdownRow("E19", "Subtotal, grossed up", Money(breakdown.GrossedUpSubtotal)));

        // These two rows appear only when the breakdown carries a value for them.
        if (breakdown.RegionalVarianceAmount is { } variance)
        {
            _breakdown.Add(new BreakdownRow("D22", "Regional variance", Money(variance)));
        }

        if (breakdown.DailyRateBeforeNeutrality is { } daily)
        {
            _breakdown.Add(new BreakdownRow("D24", "Daily rate", Money(daily)));
        }

        // The headline rate is shown only when a final unit rate exists; otherwise a grey dash and
        // a prompt to choose a county take its place.
        if (breakdown.FinalUnitRate is { } rate)
        {
            _breakdown.Add(new BreakdownRow("B29", "Final unit rate", Money(rate)));

            RateText.Text = rate.ToString("C2", CultureInfo.CurrentCulture);
            RateText.Foreground = Brushes.Black;
            RateNote.Text = "a day, modelled — not the authorised rate";
        }
        else
        {
            RateText.Text = "—";
            RateText.Foreground = Brushes.DimGray;
            RateNote.Text = "Choose a county to complete the rate.";
        }

        RegionText.Text = breakdown.Region is { } region
            ? $"{breakdown.CountyName} is in the {region.Name}, factor {region.Factor:0.###}."
            : "No county chosen, so there is no regional variance factor and no rate.";

        // The post-COLA total is appended on its own line only when the breakdown carries one;
        // otherwise the spine is the single summary line.
        SpineText.Text =
            $"Total staffing {Money(breakdown.DirectStaffing)}   ·   " +
            $"remote {Money(breakdown.RemoteStaffing)}   ·   " +
            $"employee related {breakdown.EmployeeRelatedPercent:P2}   ·   " +
            $"program related {breakdown.ProgramRelatedPercent:P2}   ·   " +
            $"budget neutrality {breakdown.BudgetNeutralityFactor:0.###}" +
            (breakdown.PostColaTotal is { } post
                ? $"\nThe workbook's sheet continues past the final unit rate with three legislated COLA " +
                  $"steps, reaching {Money(post)}. They are computed and kept for audit and are deliberately " +
                  $"not applied: the April 2026 base figures already carry them."
                : string.Empty);

        ShowDerived(breakdown);
    }

    /// <summary>
    /// The arithmetic gesture above a few of the boxes: what the number becomes,
    /// at this model's own capacity. It reads the model back rather than the
    /// boxes. Cleared at the same time as the rest.
    /// </summary>
    void ShowDerived(RateBreakdown breakdown)
    {
        // With no model open, the framework's default inputs stand in, so the notes still have
        // something to explain.
        RateInputs inputs = _editing?.Inputs ?? RateInputs.From(_framework.Constants);
        // Capacity is held at 1 or more before it reaches HoursPerDay; a capacity of 0 is shown as
        // if it were 1.
        int capacity = Math.Max(inputs.LicensedCapacity, 1);

        DayRegularDerived.Text =
            $"Adds {inputs.DayHours.RegularlyHome.HoursPerDay(capacity):0.###} hours a day to shared " +
            $"daytime awake — hours a week ÷ 7 ÷ residents home in the day × licensed capacity, as the worksheet has it.";

        DayUnexpectedDerived.Text =
            $"{inputs.DayHours.NotRegularlyHome.AnnualHours:0.##} hours a year, " +
            $"{inputs.DayHours.NotRegularlyHome.HoursPerDay:0.###} a day, added to individual " +
            $"on-site awake. Only for staff brought in specially.";

        // Amount("C6") reads the rounded wage straight from the breakdown, so the note shows the
        // same cent figure the rate was built on.
        WageDerived.Text =
            $"Direct care wage with the competitive workforce factor: {Money(breakdown.Amount("C6"))} an hour, " +
            $"rounded to the cent before it is used anywhere — as the workbook rounds it.";

        EmployeeRelatedDerived.Text =
            $"{breakdown.EmployeeRelatedPercent:P2} of direct staffing, which is " +
            $"{Money(breakdown.EmployeeRelated)} a day. Remote staffing is deliberately outside it.";

        TransportDerived.Text =
            $"{Money(breakdown.TransportationAnnual)} a year is {Money(breakdown.TransportationDaily)} " +
            $"a day over {inputs.DaysPerYear:0.##} days.";

        ProgramRelatedDerived.Text =
            $"The subtotal is divided by 1 − {breakdown.ProgramRelatedPercent:P2}, which is a " +
            $"gross-up rather than a markup: it is what makes the percentage a share OF the total rather than a percentage added on top.";
    }

    /// <summary>
    /// Blanks the same six notes ShowDerived fills, so both must be kept in step when a note is
    /// added.
    /// </summary>
    void ClearDerived()
    {
        DayRegularDerived.Text = string.Empty;
        DayUnexpectedDerived.Text = string.Empty;
        WageDerived.Text = string.Empty;
        EmployeeRelatedDerived.Text = string.Empty;
        TransportDerived.Text = string.Empty;
        ProgramRelatedDerived.Text = string.Empty;
    }

    void OnNewModel(object? sender, RoutedEventArgs e)
    {
        // A new model needs a client to belong to, so nothing happens until one is chosen.
        if (_clientId is null)
        {
            return;
        }

        // Any waiting edit to the model on screen is written before the store gains a new one.
        Flush();

        var model = new RateModel
        {
            ProviderId = _providerId,
            ModelId = RegisterId.New(),
            ClientId = _clientId,
            Name = Suggested(),
            FrameworkKey = RateFrameworks.Default.Key,
            FrameworkVersion = RateFrameworks.Default.Constants.Version,
            Inputs = RateInputs.From(RateFrameworks.Default.Constants),
            Staffing = new StaffingPattern(),
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

        // If the save fails, the status line already says why, and the view stays on the current
        // model.
        if (!Write(() => _store.Save(model), "Added."))
        {
            return;
        }

        Reload(model.ModelId);
    }

    void OnCopyModel(object? sender, RoutedEventArgs e)
    {
        RateModel? source = _editing;
        if (source is null)
        {
            return;
        }

        // The source's waiting edits are saved first, so the copy and the stored original agree.
        Flush();

        // A fresh id and the week behind it, carried across but not shared:
        // the copy is for working from, and it should not move when the
        // original does.
        var copy = source with
        {
            ModelId = RegisterId.New(),
            Name = (source.Name ?? "Model") + " (copy)",
            Staffing = source.Staffing.Copy(),
            IsActive = true,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

        if (!Write(() => _store.Save(copy), "Copied."))
        {
            return;
        }

        Reload(copy.ModelId);
    }

    void OnArchiveModel(object? sender, RoutedEventArgs e)
    {
        RateModel? model = _editing;
        if (model is null)
        {
            return;
        }

        Flush();

        // Archiving is the way a model stops being the current one: the client
        // is then rateable from scratch without the old rate being given up.
        var flipped = model with { IsActive = !model.IsActive, UpdatedUtc = DateTimeOffset.UtcNow };

        // The same button archives and restores: IsActive is flipped, and the status message
        // follows the new state.
        if (!Write(() => _store.Save(flipped), flipped.IsActive ? "Brought back." : "Archived."))
        {
            return;
        }

        Reload(flipped.ModelId);
    }

    /// <summary>
    /// async void because it is an event handler; the store is only touched after the user answers
    /// Yes, and No is the default if the dialog is simply dismissed.
    /// </summary>
    async void OnDeleteModel(object? sender, RoutedEventArgs e)
    {
        RateModel? model = _editing;
        if (model is null)
        {
            return;
        }

        Flush();

        string named = model.Name ?? "this model";
        DialogResult answer = await Dialogs.ShowAsync(
            this,
            $"Delete {named} permanently, with the week of staffing in it? Archiving keeps it out of the way and still readable.",
            "Batch Billing",
            DialogButtons.YesNo,
            DialogIcon.Warning,
            defaultResult: DialogResult.No);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        if (!Write(() => _store.Remove(_providerId, model.ModelId), $"{named} deleted."))
        {
            return;
        }

        // After a delete nothing is reselected, so the editor shows the empty state.
        Reload(null);
    }

    string Suggested()
    {
        // Counts the listed models for this client: with two already listed, the suggestion is the
        // current year's "rate (3)".
        int existing = _models.Count(m => m.Model.ClientId == _clientId);
        return existing == 0 ? $"{DateTimeOffset.Now.Year} rate" : $"{DateTimeOffset.Now.Year} rate ({existing + 1})";
    }

    void Reload(string? selectModelId)
    {
        try
        {
            // If the store cannot be read, the message goes to the status line and the lists and
            // selection stay as they were.
            _stored = _store.All(_providerId);
        }
        catch (Exception failure)
        {
            Status.Text = "The models could not be re-read. " + failure.Message;
            return;
        }

        RefreshClients();
        RefreshModels();

        ModelRow? selected = _models.FirstOrDefault(m => m.ModelId == selectModelId);
        // _loading is raised around the programmatic selection and is what Recalculate checks
        // before reading the form back.
        _loading = true;
        ModelsGrid.SelectedItem = selected;
        _loading = false;

        // An id that is not found, or null, gives a null model, which shows the empty state.
        ShowModel(selected?.Model);
    }

    /// <summary>Each keystroke restarts the clock instead of writing as it goes.</summary>
    void Schedule()
    {
        // The flag records that a write is owed, so Flush can tell a real edit from an idle timer.
        _savePending = true;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Writes whatever is still waiting. It stands down while the provider is
    /// locked.
    /// </summary>
    void Flush()
    {
        // Stopped first so a timer tick cannot write a second time after this flush.
        _saveTimer.Stop();

        // While the operator is locked out, nothing is written and _savePending stays set, so a
        // later Flush still writes the edit.
        if (OperatorActivity.IsLocked)
        {
            return;
        }

        if (!_savePending || _editing is not { } model)
        {
            return;
        }

        _savePending = false;
        // The flag is cleared before writing, and the grid rows only follow the model when the
        // save succeeds.
        if (!Write(() => _store.Save(model), "Saved."))
        {
            return;
        }

        // Follow the edit into the visible row, which is not the same object:
        // the grid's rows are made from the stored rates when they are loaded,
        // and the editor's copy is what the next save extends.
        foreach (ModelRow row in _models.Where(r => r.ModelId == model.ModelId))
        {
            row.Follow(model);
        }
    }

    /// <summary>
    /// Any exception from the write is caught and shown on the status line; callers use the false
    /// result to skip their reload.
    /// </summary>
    bool Write(Action write, string said)
    {
        try
        {
            write();
            Status.Text = said;
            return true;
        }
        catch (Exception failure)
        {
            Status.Text = "That could not be saved. " + failure.Message;
            return false;
        }
    }

    void OnClose(object? sender, RoutedEventArgs e) => Close();

    static decimal Number(TextBox box, decimal fallback)
    {
        return Parse(box, out decimal value) ? value : fallback;
    }

    /// <summary>A percentage is typed as one and stored as the fraction the sheet computes with.</summary>
    static decimal Fraction(TextBox box, decimal fallback)
    {
        // Typed as a percentage, stored as a fraction: "34" becomes 0.34, and an empty box becomes
        // 0.
        return Parse(box, out decimal value) ? value / 100m : fallback;
    }

    static int Count(TextBox box, int fallback)
    {
        // Accepted only at 1 or above, and the cast drops the fraction, so "2.7" gives 2.
        return Parse(box, out decimal value) && value >= 1m ? (int)value : fallback;
    }

    /// <summary>
    /// An empty box is accepted as zero, and any negative or unparsable text is rejected and turns
    /// the box red. Resetting the foreground on success lets the style's colour show again.
    /// </summary>
    static bool Parse(TextBox box, out decimal value)
    {
        string? text = box.Text?.Trim();

        if (string.IsNullOrEmpty(text))
        {
            box.ClearValue(TemplatedControl.ForegroundProperty);
            value = 0;
            return true;
        }

        // NumberStyles.Number in the current culture accepts group separators and a sign; a minus
        // sign still parses, but the value is then rejected as negative.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) && value >= 0)
        {
            box.ClearValue(TemplatedControl.ForegroundProperty);
            return true;
        }

        box.Foreground = Brushes.Firebrick;
        return false;
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 12.50 shows as "12.5".
    /// </summary>
    static string Plain(decimal value) => value.ToString("0.####", CultureInfo.CurrentCulture);

    static string Whole(int value) => value.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// The inverse of Fraction: 0.34 shows as "34".
    /// </summary>
    static string AsPercent(decimal fraction) => (fraction * 100m).ToString("0.####", CultureInfo.CurrentCulture);

    static string Money(decimal value) => value.ToString("C2", CultureInfo.CurrentCulture);

    /// <summary>
    /// A whitespace-only name is treated as no name at all, and any other name is trimmed.
    /// </summary>
    static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
