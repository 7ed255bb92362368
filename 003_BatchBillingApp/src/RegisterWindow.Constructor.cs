/*
 * Sets up the register window and builds a text cell showing the bound item's Units, styled as
 * spent while UnitsAreFromTheDates is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace BatchBilling.App
{
    public partial class RegisterWindow : Window, ILockBookmarkable
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private static Control BuildUnitsCell()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Units"));
            // The class tracks the binding, so the spent style switches on and off as that value
            // changes.
            textBlock.BindClass("spent", new Binding("UnitsAreFromTheDates"), null);
            textBlock.Margin = new Thickness(6, 0, 6, 0);
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            return textBlock;
        }
    }
}
