/*
 * Shows a trial banner, the word balance and three fixed word-pack columns, each with a button
 * that opens the Instagram order link. Refresh reads PlanStore.Info and redraws everything. The
 * constructor calls it once straight away and again on each PlanStore.Changed. It also starts
 * PlanStore.RefreshAsync without awaiting it, so the first paint uses whatever Info holds at that
 * moment. The close action passed in by the host runs when the close button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>Word pack listing + the trial banner.</summary>
public partial class PlansView : UserControl
{
    /// <summary>
    /// Supplied by the host and called from Close_Click; the view never removes itself.
    /// </summary>
    private readonly Action _close;

    public PlansView(Action close)
    {
        _close = close;
        InitializeComponent();
        // Updates run through Ui.Run, so a change raised from any thread reaches these controls on
        // the UI thread. Each open makes a new view, so the handler goes when the sheet drops it.
        Action changed = () => Ui.Run(Refresh);
        PlanStore.Changed += changed;
        Unloaded += (_, _) => PlanStore.Changed -= changed;
        // Not awaited, so the Refresh call below may run while Info is still null, which hides
        // both the banner and the balance.
        PlanStore.RefreshAsync();
        Refresh();
    }

    private void Refresh()
    {
        var info = PlanStore.Info;

        // A null info hides the banner. Exactly 1 reads "day" and any other count reads "days", so
        // 0 shows "0 days".
        if (info != null && info.IsTrialActive)
        {
            var days = info.TrialDaysLeft;
            TrialTitle.Text = $"Your free trial ends in {days} {(days == 1 ? "day" : "days")}";
            TrialBanner.Visibility = Visibility.Visible;
        }
        else TrialBanner.Visibility = Visibility.Collapsed;

        // Matches only when info exists and CreditWords has a value. N0 uses the current culture's
        // digit grouping, so 12500 can show as "12,500".
        if (info?.CreditWords is int credits)
        {
            BalanceText.Text = $"Balance: {credits:N0} words";
            BalanceText.Visibility = Visibility.Visible;
        }
        else BalanceText.Visibility = Visibility.Collapsed;

        // All three columns are rebuilt on every Refresh, replacing earlier content. Their words,
        // prices and notes are fixed text and do not come from info.
        StarterColumn.Content = PackColumn("Starter", 10_000, "690,000 Toman",
                                           "About a month of everyday use", highlighted: false);
        RegularColumn.Content = PackColumn("Regular", 50_000, "2,490,000 Toman",
                                           "Most popular — 5× the words, 28% cheaper per word", highlighted: true);
        PowerColumn.Content = PackColumn("Power", 200_000, "6,900,000 Toman",
                                         "Half price per word — for heavy daily dictation", highlighted: false);
    }

    private static Border PackColumn(string name, int words, string price, string note, bool highlighted)
    {
        var column = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
        };
        // A resource reference looks up the brush by key at runtime and follows later changes to
        // that resource, such as a theme switch.
        column.SetResourceReference(Border.BackgroundProperty, highlighted ? "InsetBrush" : "CardBrush");
        column.SetResourceReference(Border.BorderBrushProperty, highlighted ? "AccentLineBrush" : "BorderBrush");

        var stack = new StackPanel();
        column.Child = stack;

        stack.Children.Add(Ui.Text(name.ToUpperInvariant(), 11, FontWeights.SemiBold, "MutedBrush", true));

        var count = Ui.Text($"{words:N0}", 20, FontWeights.Bold, "TextBrush", true);
        count.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(count);

        stack.Children.Add(Ui.Text("words — never expire", 12, null, "MutedBrush", true));

        var cost = Ui.Text(price, 15, FontWeights.SemiBold, "TextBrush", true);
        cost.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(cost);

        var detail = Ui.Text(note, 12, null, "MutedBrush", true);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 2, 0, 14);
        stack.Children.Add(detail);

        var button = new Button { Content = "Order on Instagram" };
        // Only the highlighted column gets the primary button style; the others get the secondary
        // style.
        button.SetResourceReference(FrameworkElement.StyleProperty, highlighted ? "PrimaryButton" : "SecondaryButton");
        button.Click += (_, _) => WindowsIntegration.OpenUrl(Supabase.OrderInstagram);
        stack.Children.Add(button);

        return column;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => _close();
}
