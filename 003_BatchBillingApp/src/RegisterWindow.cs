/*
 * Lets the user edit homes, clients, service agreements and their billing lines, and attach a
 * signed PDF to an agreement. A grid selection copies a row into its form and records its id in
 * _clientId, _agreementId or _lineId. The save, deactivate and delete handlers look that id up
 * again in _snapshot before acting. Each form is checked by a Bad… or Read… step that warns and
 * stops the save, then turned into a record and handed to Write with the status text to show.
 * _loading is set while the code fills grids itself, so selection handlers ignore those changes.
 * Deletes run from lines to agreements to the client.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BatchBilling.Data;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App;

/// <summary>
/// The client register, service agreements and billing lines.
///
/// <para>Deleting a client or an agreement also deletes the billing lines
/// attached to it. To stop producing new work without losing the record,
/// deactivate the agreement or the line instead.</para>
/// </summary>
public partial class RegisterWindow : Window, ILockBookmarkable
{
    /// <summary>
    /// IsActive is copied from the stored home with the same id, so an edit keeps a deactivated
    /// home off and a new id starts active. Name is marked non-null because BadHome rejects a blank
    /// name before this runs.
    /// </summary>
    private Home HomeFromForm(string homeId) =>
        new()
        {
            ProviderId = _providerId,
            HomeId = homeId,
            Reference = Trim(HomeReference),
            Name = Trim(HomeName)!,
            Line1 = Trim(HomeLine1),
            Line2 = Trim(HomeLine2),
            City = Trim(HomeCity),
            State = Upper(HomeState),
            Zip = Trim(HomeZip),
            FacilityTypeCode = Selected(HomeFacilityType),
            ServiceFacilityTypeCode = Selected(HomeServiceFacilityType),
            IdentifierQualifier = Upper(HomeQualifier),
            Identifier = Trim(HomeIdentifier),
            IsActive = _snapshot.Homes.FirstOrDefault(h => h.HomeId == homeId)?.IsActive ?? true,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Stops an address being half kept.
    ///
    /// <para>The payer needs all of service place — line one, city, state, ZIP —
    /// or none of it. The same number under two names is caught here too.</para>
    /// </summary>
    private async Task<bool> BadHome(string homeId)
    {
        // Returns true once it has shown a warning and the save must stop, false when the form may
        // be saved. Checks run in order: name, then duplicate number, then address, and only the
        // first failure is reported.
        if (string.IsNullOrWhiteSpace(HomeName.Text))
        {
            await Dialogs.WarnAsync(this, "A home needs a name.", "Batch Billing");
            return true;
        }

        // The number is matched case-insensitively against every other home, so "ab12" clashes
        // with a stored "AB12". The home being edited is skipped so that saving it unchanged does
        // not clash with itself.
        var reference = Trim(HomeReference);
        if (reference is not null)
        {
            var kept = _snapshot.Homes.FirstOrDefault(h =>
                h.HomeId != homeId
                && string.Equals(h.Reference, reference, StringComparison.OrdinalIgnoreCase));
            if (kept is not null)
            {
                await Dialogs.WarnAsync(this,
                    $"{reference} is already {kept.Name}'s number. Give this home a different one.",
                    "Batch Billing");
                return true;
            }
        }

        // Every blank part is gathered so one warning names them all. With line one and ZIP blank
        // the message reads "missing its street address, ZIP".
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(HomeLine1.Text)) missing.Add("street address");
        if (string.IsNullOrWhiteSpace(HomeCity.Text)) missing.Add("city");
        if (string.IsNullOrWhiteSpace(HomeState.Text)) missing.Add("state");
        if (string.IsNullOrWhiteSpace(HomeZip.Text)) missing.Add("ZIP");

        // Only a home with all four parts filled passes here. If any part is blank, including all
        // four at once, the warning below is shown.
        if (missing.Count == 0)
        {
            return false;
        }

        await Dialogs.WarnAsync(this,
            $"This home is missing its {string.Join(", ", missing)}. A claim names where "
            + "the service happened, and the payer needs all of it or none of it — a home with "
            + "a name and no address would block the batch.",
            "Batch Billing");
        return true;
    }

    private void OnClientFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while a load fills the controls, so a refresh does not trigger another refresh.
        if (_loading)
        {
            return;
        }

        Refresh();
    }

    private void OnClientSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the grid selection fires this with no ClientRow, and that is ignored here
        // rather than clearing the form.
        if (_loading || ClientsGrid.SelectedItem is not ClientRow row)
        {
            return;
        }

        var client = row.Client;
        // _clientId holds the stored id, which the save handler later compares against the text
        // typed in the ID box.
        _clientId = client.ClientId;
        ClientId.Text = client.ClientId;
        ClientLast.Text = client.LastName;
        ClientFirst.Text = client.FirstName;
        ClientMiddle.Text = client.MiddleName;
        ClientMa.Text = client.MedicalAssistanceNumber;
        // The picker works in DateTime, so the stored DateOnly is placed at midnight. A client
        // with no birth date leaves the picker empty.
        ClientDob.SelectedDate = client.DateOfBirth?.ToDateTime(TimeOnly.MinValue);
        ClientLine1.Text = client.Line1;
        ClientCity.Text = client.City;
        ClientState.Text = client.State;
        ClientZip.Text = client.Zip;
        Choose(ClientGender, client.Gender);
        Choose(ClientHome, client.HomeId);
    }

    private void OnClearClient(object sender, RoutedEventArgs e)
    {
        ClearClientForm(keepHome: false);
        Say("Form cleared.");
    }

    /// <summary>
    /// keepHome leaves the home choice in place while every other field and the grid selection are
    /// reset. The gender box goes back to its first item.
    /// </summary>
    private void ClearClientForm(bool keepHome)
    {
        _clientId = null;
        foreach (var box in new[] { ClientId, ClientLast, ClientFirst, ClientMiddle, ClientMa,
                                    ClientLine1, ClientCity, ClientState, ClientZip })
        {
            box.Text = string.Empty;
        }
        ClientDob.SelectedDate = null;
        ClientGender.SelectedIndex = 0;
        if (!keepHome)
        {
            Choose(ClientHome, null);
        }
        ClientsGrid.SelectedItem = null;
    }

    /// <summary>
    /// Saving only edits a client already picked from the list, because it needs the stored id to
    /// find the record.
    /// </summary>
    private async void OnSaveClient(object sender, RoutedEventArgs e)
    {
        if (_clientId is null)
        {
            Say("Choose a client in the list first, or press Add client.");
            return;
        }

        // Validation runs against the stored id, not the typed one. The ordinal check below then
        // blocks any change to the ID, even one that only changes letter case.
        if (await BadClient(_clientId))
        {
            return;
        }

        if (!string.Equals(Trim(ClientId), _clientId, StringComparison.Ordinal))
        {
            await Dialogs.WarnAsync(this,
                "A Client ID cannot be changed once it is recorded — it is what the payer "
                + "matches the claim on, and it may already be on a file that has been sent. "
                + "Delete this client and add them again under the right number.",
                "Batch Billing");
            return;
        }

        await Write(() => _register.Save(ClientFromForm(_clientId)), "Saved.");
    }

    /// <summary>
    /// Turns someone off rather than deleting them — what to use when they have
    /// left the practice but what was already billed for them still needs
    /// to stand.
    /// </summary>
    private async void OnDeactivateClient(object sender, RoutedEventArgs e)
    {
        var client = this.Current(Client(_clientId), ClientKey);
        if (client is null)
        {
            return;
        }

        // The stored record is copied with only IsActive and UpdatedUtc changed, so fields edited
        // in the form but not saved are not written here.
        await Write(() => _register.Save(client with
        {
            IsActive = false,
            UpdatedUtc = DateTimeOffset.UtcNow,
        }), $"{client.DisplayName} will not be billed from now on. Everything already "
            + "billed for them is untouched.");
    }

    private async void OnDeleteClient(object sender, RoutedEventArgs e)
    {
        var client = this.Current(Client(_clientId), ClientKey);
        if (client is null)
        {
            return;
        }

        if (!await Sure($"Delete {client.DisplayName} permanently, with their agreements and "
                        + "billing lines? Anything already billed for them stays in the batch "
                        + "history, but this client record cannot be brought back. "
                        + "\"This client has left\" is usually what you want instead."))
        {
            return;
        }

        // Lines go before their agreement and agreements before the client. Each ToList fixes the
        // list before any removal runs.
        await Write(() =>
        {
            // The lines go with their agreements, and the agreements with the client.
            foreach (var agreement in _snapshot.AgreementsFor(client.ClientId).ToList())
            {
                foreach (var line in _snapshot.LinesFor(agreement.AgreementId).ToList())
                {
                    _register.RemoveLine(_providerId, line.LineId, client.ClientId, _today);
                }
                _register.RemoveAgreement(_providerId, agreement.AgreementId, client.ClientId, _today);
            }
            _register.RemoveClient(_providerId, client.ClientId);
        }, $"{client.DisplayName} deleted.");

        // Forgets the deleted id so later buttons do not act on a record that is gone.
        _clientId = null;
    }

    /// <summary>
    /// Gender is the selected item's text, passed through Blank. IsActive is carried from the
    /// stored client, or true when there is none.
    /// </summary>
    private RegisteredClient ClientFromForm(string clientId) =>
        new()
        {
            ProviderId = _providerId,
            ClientId = clientId,
            HomeId = Selected(ClientHome),
            LastName = Trim(ClientLast)!,
            FirstName = Trim(ClientFirst)!,
            MiddleName = Trim(ClientMiddle),
            MedicalAssistanceNumber = Trim(ClientMa),
            DateOfBirth = ClientDob.SelectedDate is { } dob ? DateOnly.FromDateTime(dob.Date) : null,
            Gender = Blank((ClientGender.SelectedItem as ComboBoxItem)?.Content?.ToString()),
            Line1 = Trim(ClientLine1),
            City = Trim(ClientCity),
            State = Upper(ClientState),
            Zip = Trim(ClientZip),
            IsActive = Client(clientId)?.IsActive ?? true,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// The match is exact and ordinal, so "0123" and "123" are different clients and a leading zero
    /// counts.
    /// </summary>
    private RegisteredClient? Client(string? clientId) =>
        clientId is null
            ? null
            : _snapshot.Clients.FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));

    private async Task<bool> BadClient(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            await Dialogs.WarnAsync(this,
                "A Client ID is needed. Type it exactly as it appears on their paperwork, "
                + "including any leading zero.",
                "Batch Billing");
            return true;
        }

        // A typed ID longer than 38 characters is refused before any other check.
        if (clientId.Length > 38)
        {
            await Dialogs.WarnAsync(this,
                $"A Client ID is at most {38} characters.",
                "Batch Billing");
            return true;
        }

        if (string.IsNullOrWhiteSpace(ClientLast.Text) || string.IsNullOrWhiteSpace(ClientFirst.Text))
        {
            await Dialogs.WarnAsync(this, "A client needs a first and a last name.", "Batch Billing");
            return true;
        }

        var ma = Trim(ClientMa);
        // The MA number is optional. When given, it must be ASCII digits only and exactly the
        // length RuleCatalog sets. A short entry such as "12345" is reported as "This one has 5".
        if (ma is not null
            && (!ma.All(char.IsAsciiDigit) || ma.Length != RuleCatalog.MedicalAssistanceNumberLength))
        {
            await Dialogs.WarnAsync(this,
                $"An MA number is exactly {RuleCatalog.MedicalAssistanceNumberLength} digits, "
                + "and the first is often a zero. "
                + $"This one has {ma.Length}.",
                "Batch Billing");
            return true;
        }

        return false;
    }

    private void OnAgreementClientChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Agreement and line ids are dropped before the refresh, so a form left over from another
        // client cannot be saved against the new one.
        _agreementId = null;
        _lineId = null;
        Refresh();
    }

    private void OnAgreementSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || AgreementsGrid.SelectedItem is not AgreementRow row)
        {
            return;
        }

        var agreement = row.Agreement;
        _agreementId = agreement.AgreementId;
        AgreementNumber.Text = agreement.Number;
        AgreementStart.SelectedDate = agreement.Start?.ToDateTime(TimeOnly.MinValue);
        AgreementEnd.SelectedDate = agreement.End?.ToDateTime(TimeOnly.MinValue);
        AgreementNote.Text = agreement.Note;
        // Written with the invariant culture so that Units can parse it back the same way.
        AgreementUnits.Text = agreement.AuthorizedUnits?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ShowDocument();
        ShowUnitsFromTheDates();

        // The service agreement's lines are reached by opening the agreement.
        _loading = true;
        ClearLineForm();
        RefreshLines();
        _loading = false;
    }

    private void OnClearAgreement(object sender, RoutedEventArgs e)
    {
        ClearAgreementForm();
        Say("Form cleared.");
    }

    private void ClearAgreementForm()
    {
        _agreementId = null;
        AgreementNumber.Text = string.Empty;
        AgreementNote.Text = string.Empty;
        AgreementUnits.Text = string.Empty;
        AgreementStart.SelectedDate = null;
        AgreementEnd.SelectedDate = null;
        AgreementsGrid.SelectedItem = null;

        // A new agreement has no lines and must not inherit the one on screen.
        ClearLineForm();
        _loading = true;
        RefreshLines();
        _loading = false;
        ShowDocument();
        ShowUnitsFromTheDates();
    }

    private void OnAgreementTermChanged(object? sender, SelectionChangedEventArgs e)
    {
        ShowUnitsFromTheDates();
    }

    /// <summary>
    /// Puts the calendar days the term covers where units are asked for, as a
    /// watermark that an approved count typed in replaces.
    /// </summary>
    private void ShowUnitsFromTheDates() =>
        AgreementUnits.Watermark = Days(AgreementStart.SelectedDate, AgreementEnd.SelectedDate)
            ?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Counts whole calendar days inclusively: 1 March to 31 March gives 31, and the same start and
    /// end day gives 1. A missing date, or an end before the start, gives null, which clears the
    /// watermark.
    /// </summary>
    private static int? Days(DateTime? from, DateTime? to)
    {
        if (from is null || to is null || to.Value.Date < from.Value.Date)
        {
            return null;
        }
        return DateOnly.FromDateTime(to.Value.Date).DayNumber - DateOnly.FromDateTime(from.Value.Date).DayNumber + 1;
    }

    private async void OnSaveAgreement(object sender, RoutedEventArgs e)
    {
        var existing = Agreement(_agreementId);
        if (existing is null)
        {
            Say("Choose an agreement in the list first, or press Add agreement.");
            return;
        }

        if (await BadAgreement())
        {
            return;
        }

        // The stored agreement's own id and ClientId are used, so saving never moves the agreement
        // to whichever client the filter now shows.
        await Write(() => _register.Save(AgreementFromForm(existing.AgreementId, existing.ClientId), _today),
            "Saved.");
    }

    /// <summary>
    /// Stops a service agreement billing without deleting it — the rate and the
    /// days stay exactly as they were.
    /// </summary>
    private async void OnDeactivateAgreement(object sender, RoutedEventArgs e)
    {
        var agreement = this.Current(Agreement(_agreementId), AgreementKey);
        if (agreement is null)
        {
            return;
        }

        // The copy keeps the dates, units and document details exactly as stored. Only the active
        // flag and the timestamp change.
        await Write(() => _register.Save(agreement with
        {
            IsActive = false,
            UpdatedUtc = DateTimeOffset.UtcNow,
        }, _today), "Agreement deactivated. It will not bill any days, and past batches are untouched.");
    }

    private async void OnDeleteAgreement(object sender, RoutedEventArgs e)
    {
        var agreement = this.Current(Agreement(_agreementId), AgreementKey);
        if (agreement is null)
        {
            return;
        }

        if (!await Sure("Delete this agreement permanently, with its billing lines and the "
                        + "signed agreement attached to it? This cannot be undone."))
        {
            return;
        }

        // Its lines go with it, for the same reason a client's do.
        await Write(() =>
        {
            foreach (var line in _snapshot.LinesFor(agreement.AgreementId).ToList())
            {
                _register.RemoveLine(_providerId, line.LineId, agreement.ClientId, _today);
            }
            _register.RemoveAgreement(_providerId, agreement.AgreementId, agreement.ClientId, _today);
        }, "Agreement deleted.");
        _agreementId = null;
    }

    private ServiceAgreement AgreementFromForm(string agreementId, string clientId)
    {
        var existing = Agreement(agreementId);
        return new()
        {
            ProviderId = _providerId,
            AgreementId = agreementId,
            ClientId = clientId,
            Number = Trim(AgreementNumber),
            Start = AgreementStart.SelectedDate is { } s ? DateOnly.FromDateTime(s.Date) : null,
            End = AgreementEnd.SelectedDate is { } en ? DateOnly.FromDateTime(en.Date) : null,
            Note = Trim(AgreementNote),
            AuthorizedUnits = Units(AgreementUnits),
            IsActive = existing?.IsActive ?? true,
            UpdatedUtc = DateTimeOffset.UtcNow,

            // Attaching the signed document is a separate step, and editing the
            // dates or the note must not quietly detach it.
            DocumentFileName = existing?.DocumentFileName,
            DocumentAttachedUtc = existing?.DocumentAttachedUtc,
            DocumentByteCount = existing?.DocumentByteCount ?? 0,
        };
    }

    private ServiceAgreement? Agreement(string? agreementId) =>
        agreementId is null
            ? null
            : _snapshot.Agreements.FirstOrDefault(a => a.AgreementId == agreementId);

    private async Task<bool> BadAgreement()
    {
        // Checked only when both dates are set. An open-ended term passes.
        if (AgreementStart.SelectedDate is { } start && AgreementEnd.SelectedDate is { } end && end < start)
        {
            await Dialogs.WarnAsync(this,
                "This agreement ends before it begins. Check the dates against the approval letter.",
                "Batch Billing");
            return true;
        }

        var units = Trim(AgreementUnits);
        // Units returns null for text that is not a whole number and also for negatives, so "-3"
        // and "2.5" are both refused here while a blank box is allowed.
        if (units is not null && Units(AgreementUnits) is null)
        {
            await Dialogs.WarnAsync(this, $"\"{units}\" is not a number of units. Type a whole number — "
                + "what the approval letter authorizes — or leave it blank to use the days in the term.",
                "Batch Billing");
            return true;
        }

        return false;
    }

    /// <summary>
    /// The number of units the letter authorizes, or nothing to use the days
    /// from the dates.
    /// </summary>
    private static int? Units(TextBox box)
    {
        // Parsed with the invariant culture and integer style only, so "1,000" is rejected and
        // "+12" reads as 12.
        var text = Blank(box.Text);
        return text is null || !int.TryParse(text,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var found) || found < 0
                ? null
                : found;
    }

    /// <summary>
    /// Says what is attached to the chosen agreement, if anything.
    /// </summary>
    private void ShowDocument()
    {
        var agreement = Agreement(_agreementId);
        // When the attach time is missing, the line ends after "attached" with no date.
        DocumentText.Text = agreement switch
        {
            null => string.Empty,
            { HasDocument: false } => "Nothing attached.",
            _ => $"{agreement.DocumentFileName} — {Size(agreement.DocumentByteCount)}, attached "
                 + $"{agreement.DocumentAttachedUtc?.LocalDateTime.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}",
        };
    }

    /// <summary>
    /// Below 1 MiB the size is given in KB, with 0.1 as the lowest value, so an empty file shows
    /// "0.1 KB" and 51,200 bytes shows "50.0 KB". 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    private static string Size(long bytes) =>
        bytes < 1024L * 1024
            ? $"{Math.Max(bytes / 1024.0, 0.1):0.0} KB"
            : $"{bytes / 1024.0 / 1024:0.0} MB";

    private async void OnAttachDocument(object sender, RoutedEventArgs e)
    {
        var agreement = this.Current(Agreement(_agreementId), AgreementKey);
        if (agreement is null)
        {
            return;
        }

        var path = await FileDialogs.OpenAsync(this, "Choose the signed service agreement",
            [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]);
        // A null path means the picker was cancelled.
        if (path is null)
        {
            return;
        }

        await AttachAsync(agreement, path);
    }

    /// <summary>Attaches the PDF at <paramref name="path"/> to <paramref name="agreement"/>: what the picker's choice does.</summary>
    internal async Task AttachAsync(ServiceAgreement agreement, string path)
    {
        try
        {
            // The whole file is read before the 20 MiB (20,971,520 byte) limit is checked. A read
            // failure or a failure to attach is shown with its exception message, and nothing is
            // reloaded.
            var bytes = await File.ReadAllBytesAsync(path);
            if (bytes.LongLength > 20L * 1024 * 1024)
            {
                await Dialogs.WarnAsync(this,
                    $"That file is {Size(bytes.LongLength)}. The limit is "
                    + "20 MB — rescan it in black and "
                    + "white, or at a lower resolution.",
                    "Batch Billing");
                return;
            }

            // The file keeps its own name, so it stays findable under this agreement.
            _register.Attach(new AgreementDocument(_providerId, agreement.AgreementId,
                Path.GetFileName(path), "application/pdf", bytes, DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            await Dialogs.WarnAsync(this, $"That file could not be attached. {ex.Message}", "Batch Billing");
            return;
        }

        // A fresh read so the row shows what the register holds.
        Load();
        Say($"{Path.GetFileName(path)} attached.");
    }

    private async void OnOpenDocument(object sender, RoutedEventArgs e)
    {
        var agreement = this.Current(Agreement(_agreementId), AgreementKey);
        if (agreement is null)
        {
            return;
        }

        // The snapshot's flag is checked first. The content itself is then fetched, which can
        // still come back null if the register no longer has it.
        if (!agreement.HasDocument)
        {
            await Dialogs.WarnAsync(this, "Nothing is attached to this agreement yet.", "Batch Billing");
            return;
        }

        try
        {
            var document = _register.Document(_providerId, agreement.AgreementId);
            if (document is null)
            {
                await Dialogs.WarnAsync(this,
                    "The attached file could not be found in the database. Attach it again.",
                    "Batch Billing");
                return;
            }

            // The bytes are written to a scratch file under their stored name, and that path is
            // handed to the shell to open.
            Shell.Open(_scratch.Write(document.FileName, document.Content));
        }
        catch (Exception ex)
        {
            await Dialogs.WarnAsync(this, $"That file could not be opened. {ex.Message}", "Batch Billing");
        }
    }

    private async void OnRemoveDocument(object sender, RoutedEventArgs e)
    {
        var agreement = this.Current(Agreement(_agreementId), AgreementKey);
        if (agreement is null)
        {
            return;
        }

        if (!agreement.HasDocument)
        {
            await Dialogs.WarnAsync(this, "Nothing is attached to this agreement.", "Batch Billing");
            return;
        }

        // Only the attachment goes; the agreement and its lines stay.
        if (!await Sure($"Remove {agreement.DocumentFileName} from this agreement?"))
        {
            return;
        }

        await Write(() => _register.RemoveDocument(_providerId, agreement.AgreementId),
            "The attached agreement was removed.");
    }

    private void OnLineSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || LinesGrid.SelectedItem is not LineRow row)
        {
            return;
        }

        var line = row.Line;
        _lineId = line.LineId;
        LineProcedure.Text = line.ProcedureCode;
        LineMod1.Text = line.Modifier1;
        LineMod2.Text = line.Modifier2;
        LineMod3.Text = line.Modifier3;
        LineMod4.Text = line.Modifier4;
        LineDescription.Text = line.ProcedureDescription;
        LineDiagnosis.Text = line.DiagnosisCode;
        // Units and rate use the invariant culture, like the agreement units box.
        LineUnits.Text = line.UnitsPerDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LineRate.Text = line.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void OnClearLine(object sender, RoutedEventArgs e)
    {
        ClearLineForm();
        Say("Form cleared.");
    }

    private void ClearLineForm()
    {
        _lineId = null;
        foreach (var box in new[] { LineProcedure, LineMod1, LineMod2, LineMod3, LineMod4,
                                    LineDescription, LineDiagnosis, LineRate })
        {
            box.Text = string.Empty;
        }
        // Units go back to 1 rather than blank, the starting value for a new line.
        LineUnits.Text = "1";
        LinesGrid.SelectedItem = null;
    }

    private async void OnSaveLine(object sender, RoutedEventArgs e)
    {
        // As with clients and agreements, only a line chosen in the list can be saved.
        var existing = Line(_lineId);
        if (existing is null)
        {
            Say("Choose a billing line in the list first, or press Add billing line.");
            return;
        }

        // ReadLineForm returns the parsed values, or null once it has already warned, so the form is
        // read only once.
        if (await ReadLineForm() is not { } parsed)
        {
            return;
        }

        // The stored line's own id and agreement are used, so the save stays with the agreement
        // the line already belongs to.
        await Write(() => _register.Save(LineFromForm(existing.LineId, existing.AgreementId, parsed), _today),
            "Saved.");
    }

    private async void OnDeactivateLine(object sender, RoutedEventArgs e)
    {
        // The label text passed here is "billing line", where clients and agreements use the
        // ClientKey and AgreementKey values.
        var line = this.Current(Line(_lineId), "billing line");
        if (line is null)
        {
            return;
        }

        // Only IsActive and UpdatedUtc change, so the line's code, rate and units stay as stored.
        await Write(() => _register.Save(line with
        {
            IsActive = false,
            UpdatedUtc = DateTimeOffset.UtcNow,
        }, _today), "Billing line deactivated. It will not bill any days from now on.");
    }
}
