/*
 * Shows billing providers in a grid as a dialog and returns the one the user picks. Selecting a
 * row stores its provider in Choice and enables the choose button. A double-tap or the choose
 * button closes with true once Choice is set, while cancel clears Choice and closes with false.
 * Each row raises a change notice when its chosen flag flips.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App;

public partial class ProviderWindow : Window
{
    public BillingProvider? Choice { get; private set; }

    private readonly List<ProviderRow> _rows;

    public ProviderWindow(IReadOnlyList<BillingProvider> providers,
        ProviderPurpose? purpose = null)
    {
        InitializeComponent();
        Opened += OnOpened;

        _rows = providers.Select(p => new ProviderRow(p)).ToList();

        var shownPurpose = purpose ?? ProviderPurpose.Billing;

        Headline.Text = $"You bill for {_rows.Count} providers. {shownPurpose.Question}";
        Explanation.Text = shownPurpose.Explanation;

        ProviderGrid.ItemsSource = _rows;
        // Starts with nothing selected, so Choice stays null until the user picks a row.
        ProviderGrid.SelectedItem = null;
        ProviderGrid.SelectionChanged += (_, _) => Chose(ProviderGrid.SelectedItem as ProviderRow);
        ProviderGrid.DoubleTapped += (_, _) => { if (Choice is not null) Close(true); };
    }

    private void Chose(ProviderRow? row)
    {
        // Only the matching row is flagged; a null row clears every flag.
        foreach (var r in _rows)
            r.IsChosen = r == row;
        Choice = row?.Provider;
        ChooseButton.IsEnabled = row is not null;
    }

    private void OnChoose(object? sender, RoutedEventArgs e)
    {
        if (Choice is not null)
            Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Choice = null;
        Close(false);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
            MaxHeight = screen.WorkingArea.Height / screen.Scaling;
    }

    private sealed class ProviderRow : INotifyPropertyChanged
    {
        private bool _isChosen;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ProviderRow(BillingProvider provider) =>
            Provider = provider;

        public BillingProvider Provider { get; }

        public string Name => Provider.Name;

        public string SubmitterId => Provider.SubmitterId;

        /// <summary>
        /// Blank parts are dropped so no stray commas appear, and Trim removes the leading space
        /// when State is empty.
        /// </summary>
        public string Address => string.Join(", ", new[]
        {
            Provider.AddressLine1,
            Provider.City,
            $"{Provider.State} {Zip(Provider.Zip9)}".Trim()
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        public bool IsChosen

        {

            get => _isChosen;

            set

            {

                // Unchanged values raise no notice, so the loop in Chose notifies only rows whose
                // flag actually flips.
                if (_isChosen == value)

                    return;



                _isChosen = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChosen)));

            }

        }



        /// <summary>
        /// For example 123456789 becomes 12345-6789; any other value is returned as is.
        /// </summary>
        private static string Zip(string value) =>

            value.Length == 9 && value.All(char.IsDigit) ? value[..5] + "-" + value[5..] : value;

    }
}
