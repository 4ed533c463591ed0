/*
 * Shows saved dictations in one card per local day, newest day first, filtered by the search box.
 * The whole list is rebuilt from HistoryStore.Items on construction, on each search change, and
 * whenever the store raises Changed. Changed is marshalled through Ui.Run, so it may fire on any
 * thread. Clearing takes two clicks: Clear swaps in Confirm and Keep buttons, and only Confirm
 * empties the store.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalrotec.Core;

namespace Dalrotec.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
        Core.HistoryStore.Changed += () => Ui.Run(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        var all = Core.HistoryStore.Items;
        var query = SearchBox.Text.Trim();
        // An empty or all-whitespace query matches every item. Otherwise an item matches when its
        // text contains the query, compared ordinally and case-insensitively.
        var items = all.Where(t => query.Length == 0 ||
                                   t.Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        // The clear buttons hide only when the store itself is empty, not when the filter leaves
        // no matches.
        ClearButtons.Visibility = all.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        Groups.Children.Clear();
        if (items.Count == 0)
        {
            var empty = Card();
            // There are two empty states: a no-matches hint while searching, and otherwise an
            // explanation of what gets saved.
            empty.Child = HomeView.EmptyHint(
                query.Length > 0 ? "No matches." : "Every dictation you finish is saved here, on this PC only.",
                query.Length > 0 ? "\uE721" : "\uE81C");
            Groups.Children.Add(empty);
            return;
        }

        // Groups by LocalDate and labels each group with DayLabel in upper case, such as TODAY.
        // Items inside a group keep the store's order.
        foreach (var group in items.GroupBy(t => t.LocalDate).OrderByDescending(g => g.Key))
        {
            var card = Card();
            var stack = new StackPanel();
            var header = Ui.Text(Ui.DayLabel(group.Key).ToUpperInvariant(), 11, FontWeights.SemiBold, "MutedBrush");
            header.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(header);
            stack.Children.Add(TranscriptionList.Build(group.ToList(), Notice));
            card.Child = stack;
            Groups.Children.Add(card);
        }
    }

    private static Border Card()
    {
        var card = new Border { Margin = new Thickness(0, 0, 0, 14) };
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }

    private static void Notice(string text)
    {
        // Forwards the text to the first open MainWindow. With none open, the notice is dropped.
        System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.Notice(text);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Clear_Click(object sender, RoutedEventArgs e) => SetConfirm(true);

    private void Keep_Click(object sender, RoutedEventArgs e) => SetConfirm(false);

    private void ConfirmClear_Click(object sender, RoutedEventArgs e)
    {
        Core.HistoryStore.Clear();
        SetConfirm(false);
    }

    private void SetConfirm(bool confirming)
    {
        ClearButton.Visibility = confirming ? Visibility.Collapsed : Visibility.Visible;
        ConfirmClear.Visibility = confirming ? Visibility.Visible : Visibility.Collapsed;
        KeepButton.Visibility = confirming ? Visibility.Visible : Visibility.Collapsed;
    }
}
