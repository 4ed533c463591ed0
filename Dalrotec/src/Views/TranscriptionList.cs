using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>
/// The rows of a list of dictations: time, mode and text. A click on a row copies its text.
/// </summary>
internal static class TranscriptionList
{
    public static UIElement Build(IReadOnlyList<Transcription> items, Action<string> notice)
    {
        var rows = new StackPanel();
        foreach (var item in items)
        {
            if (rows.Children.Count > 0) rows.Children.Add(Ui.Divider());

            var row = new Grid
            {
                // A background, even a transparent one, makes the whole row take the click.
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Click to copy",
                Margin = new Thickness(0, 4, 0, 4),
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var meta = new StackPanel();
            meta.Children.Add(Ui.Text(Ui.FormatTime(item.At), 12.5, null, "MutedBrush", wrap: false));
            var mode = item.Mode == OutputMode.Enhance.Value() ? OutputMode.Enhance : OutputMode.Translate;
            meta.Children.Add(Ui.Text(Ui.ModeLabel(mode), 11, FontWeights.SemiBold, "MutedBrush", wrap: false));
            row.Children.Add(meta);

            var text = Ui.Text(item.Text, 14);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            row.MouseLeftButtonUp += (_, _) =>
            {
                if (Paster.CopyToClipboard(item.Text)) notice("Copied");
            };
            rows.Children.Add(row);
        }

        // The same style as Home's empty hint, which stands in for this list when it has no rows.
        var card = new Border { Padding = new Thickness(18, 10, 18, 10), Child = rows };
        card.SetResourceReference(FrameworkElement.StyleProperty, "ListBox");
        return card;
    }
}
