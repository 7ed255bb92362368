using System;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

/// <summary>Shows the version and the details of this installation, from facts gathered by
/// the shell so the layout code holds no business logic of its own.</summary>
public partial class AboutWindow : Window
{
    private readonly AboutFacts _facts;
    private readonly WhatsNewFacts? _whatsNew;

    public AboutWindow(AboutFacts facts, WhatsNewFacts? whatsNew = null)
    {
        InitializeComponent();
        _facts = facts;
        _whatsNew = whatsNew;
        // The link shows only when there are notes to open; a null whatsNew or empty Notes hides
        // it, so OnWhatsNew is reached only with something to show.
        WhatsNewLink.IsVisible = whatsNew is { Notes.IsEmpty: false };

        // The version line a licensing provider or a bug report is filed against.
        VersionText.Text = "Version " + facts.Version;

        UpdateText.Text = facts.UpdateNote ?? string.Empty;
        // A null note hides the line entirely, while an empty note still leaves a visible, blank
        // line taking up margin.
        UpdateText.IsVisible = facts.UpdateNote is not null;

        DetailText.Text = Details();
    }

    /// <summary>The on-screen lines and the copied summary are built in one place so what
    /// someone copies is exactly what they were looking at.</summary>
    private string Details()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"licence    {_facts.License}");
        sb.AppendLine($"           {_facts.LicenseDetail}");
        sb.AppendLine(_facts.BillingAs is null
            ? "billing as not set up yet"
            : "billing as " + _facts.BillingAs);
        // The submitter line is left out rather than printed blank when there is none, unlike
        // billing as, which says it is not set up.
        if (_facts.SubmitterId is not null)
        {
            sb.AppendLine($"submitter  {_facts.SubmitterId}");
        }
        sb.AppendLine($"import map {_facts.MapName}");
        sb.AppendLine($"claim files {_facts.OutputFolder}");
        sb.AppendLine($"data       {_facts.DataFolder}");
        // Saying plainly that the data is encrypted removes a common reason for the
        // files looking wrong when someone opens them on another machine.
        sb.Append($"disk       {BatchBilling.Data.DiskEncryptionNotice.Describe(_facts.DiskProtection)}");
        return sb.ToString();
    }

    /// <summary>A copied button is more useful than asking someone to read several lines out
    /// over the phone: they can paste it straight into the message to support.</summary>
    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        // The copied text carries the version and update note on top of the detail lines, since
        // those sit outside DetailText and support needs them too.
        var summary = "Batch Billing " + _facts.Version
            + (_facts.UpdateNote is null ? string.Empty : Environment.NewLine + _facts.UpdateNote)
            + Environment.NewLine + Details();
        try
        {
            // A window with no top level or no clipboard goes down the same path as a failed copy,
            // so the user always gets a message back.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
                ?? throw new InvalidOperationException("this desktop has no clipboard");
            await clipboard.SetTextAsync(summary);
            CopyResult.Text = "Copied. Paste it into your email or message to support.";
        }
        catch (Exception ex)
        {
            CopyResult.Text = "That could not be copied (" + ex.Message
                + "). The details above can be typed out.";
        }
    }

    /// <summary>Opens the release notes for the version that is running, because About is
    /// the screen somebody is most likely to be on when they ask "what is new".</summary>
    private void OnWhatsNew(object? sender, RoutedEventArgs e)
    {
        // Guards a click reaching here without notes, even though the link is hidden then.
        if (_whatsNew is null)
        {
            return;
        }
        BatchBilling.App.Screens.ShowTracked(new WhatsNewWindow(_whatsNew), this);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
