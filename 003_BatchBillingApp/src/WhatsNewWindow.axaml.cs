using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BatchBilling.App.Update;

namespace BatchBilling.App;

/// <summary>
/// Shows a customer what this version changed.
///
/// The notes it shows are the ones handed in through <see cref="WhatsNewFacts"/>;
/// there is no network call here.
///
/// Everything is copyable, because what a customer reports is whole sentences
/// and an owner wants to paste them rather than retype. The window never
/// closes itself to answer a copy button.
/// </summary>
public partial class WhatsNewWindow : Window
{
    private readonly WhatsNewFacts _facts;

    public WhatsNewWindow(WhatsNewFacts facts)
    {
        InitializeComponent();
        _facts = facts;

        SubtitleText.Text = Subtitle();
        Fill();
    }

    private string Subtitle()
    {
        var line = $"This copy is version {_facts.Version}.";

        // Only named when an update is waiting.
        if (_facts.AvailableVersion is not null)
        {
            // The version number alone is shown, with no date, since the facts carry none for the
            // waiting update.
            line += $" Version {_facts.AvailableVersion} is available"
                  + " — what it changes is listed first.";
        }

        return line;
    }

    private void Fill()
    {
        var notes = _facts.Notes;

        if (notes.IsEmpty)
        {
            // No notes: the window still opens — a customer asking "what is
            // new" should get an answer either way.
            Entries.Children.Add(Sentence(
                "No release notes have been published for this version yet."));
            // With nothing listed, the copy button is switched off rather than copying only a
            // title line.
            CopyButton.IsEnabled = false;
            return;
        }

        if (notes.Unreleased.Count > 0)
        {
            // Unreleased changes come before every released version, matching the subtitle's
            // promise that what the waiting update changes is listed first.
            Add("Not released yet", aside: null, notes.Unreleased);
        }

        // A version that does not parse leaves running null, and then no entry is marked as this
        // version or not installed; the notes still show.
        Version.TryParse(_facts.Version, out var running);

        foreach (var entry in notes.Entries)
        {
            Add($"Version {entry.Version}", Aside(entry, running), entry.Changes);
        }
    }

    private static string? Aside(ReleaseNoteEntry entry, Version? running)
    {
        var parts = new List<string>();

        if (entry.Released is { } released)
        {
            // Formatted in the user's culture, so month names follow their language; the copied
            // text uses the same format so both read alike.
            parts.Add(released.ToString("d MMMM yyyy", CultureInfo.CurrentCulture));
        }

        // Only compared when both versions parse. Said in words rather than
        // left to be worked out from the date.
        if (running is not null && Version.TryParse(entry.Version, out var described))
        {
            var run = new Version(running.Major, running.Minor, Math.Max(running.Build, 0));
            var desc = new Version(described.Major, described.Minor, Math.Max(described.Build, 0));

            if (desc == run)
            {
                parts.Add("this version");
            }
            else if (desc > run)
            {
                parts.Add("not installed yet");
            }
        }

        // Returns null rather than an empty string so Add leaves out the grey aside entirely. With
        // a date and a match it reads "3 March 2025 · this version".
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private void Add(string heading, string? aside, IReadOnlyList<string> changes)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        // The first heading sits flush at the top; every later group gets an 18-point gap,
        // including the first version heading after the unreleased group.
        line.Margin = new Thickness(0, Entries.Children.Count == 0 ? 0 : 18, 0, 0);

        line.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold });

        if (aside is not null)
        {
            line.Children.Add(new TextBlock
            {
                Text = "   " + aside,
                Foreground = new SolidColorBrush(Color.Parse("#666")),
                VerticalAlignment = VerticalAlignment.Bottom
            });
        }

        Entries.Children.Add(line);

        foreach (var sentence in changes)
        {
            Entries.Children.Add(Sentence("•  " + sentence, indented: true));
        }
    }

    private static TextBlock Sentence(string text, bool indented = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(indented ? 8 : 0, 6, 0, 0)
    };

    /// <summary>
    /// The whole of what the window holds, as plain text for pasting.
    /// </summary>
    private string AsText()
    {
        var text = new System.Text.StringBuilder();
        // The running version heads the pasted text, so support can read which copy the customer
        // has without asking.
        text.AppendLine($"Batch Billing {_facts.Version} — what's new");

        if (_facts.Notes.Unreleased.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Not released yet");
            foreach (var sentence in _facts.Notes.Unreleased)
            {
                text.AppendLine($"  - {sentence}");
            }
        }

        foreach (var entry in _facts.Notes.Entries)
        {
            text.AppendLine();
            text.AppendLine(entry.Released is { } date
                ? $"Version {entry.Version} ({date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)})"
                : $"Version {entry.Version}");

            foreach (var sentence in entry.Changes)
            {
                text.AppendLine($"  - {sentence}");
            }
        }

        return text.ToString();
    }

    // A failed copy says so and says what to do instead; it never closes the
    // window, and does not throw past the event handler.
    private async void OnCopy(object? sender, RoutedEventArgs eventArgs)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                // Thrown so the missing clipboard goes through the same message as any other
                // failure below.
                throw new InvalidOperationException("this desktop has no clipboard");
            }

            await clipboard.SetTextAsync(AsText());
            CopyResult.Text = "Copied. Paste it into your email or message to support.";
        }
        catch (Exception caught)
        {
            // The exception message is shown to the customer so that they can pass it on to
            // support.
            CopyResult.Text = "That could not be copied (" + caught.Message +
                              "). The list above can be read out.";
        }
    }

    private void OnClose(object? sender, RoutedEventArgs eventArgs) => Close();
}
