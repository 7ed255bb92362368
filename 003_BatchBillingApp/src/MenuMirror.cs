/*
 * Copies a button's enabled state and tooltip onto a menu item, and optionally its string content
 * as the header.
 */
using Avalonia.Controls;

namespace BatchBilling.App
{
    public static class MenuMirror
    {
        public static void From(MenuItem item, Button source, bool takeContent = false)
        {
            item.IsEnabled = source.IsEnabled;
            ToolTip.SetTip(item, ToolTip.GetTip(source));
            if (takeContent && source.Content is string label)
            {
                // A header already containing an underscore gets the new label prefixed with one,
                // so its first character stays the access key.
                item.Header = item.Header is string existing && existing.Contains('_')
                    ? "_" + label
                    : label;
            }
        }
    }
}
