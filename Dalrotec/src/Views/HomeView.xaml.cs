/*
 * Drives the home screen's live dictation status, today's transcription list, usage statistics,
 * and the plan and update cards. The constructor builds the waveform bars and subscribes to events
 * from dictation, history, plan, update, session and settings sources, each routed through Ui.Run.
 * It then calls every Refresh method once, so the view starts in step with the current state. Each
 * Refresh method reads shared static state and rewrites its controls. RefreshDictation also starts
 * or stops a 50 ms timer for the waveform and a rotation storyboard for the spinner. Click
 * handlers forward to the dictation service or the main window, and search input re-runs the
 * history filter.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>The Home screen: welcome, live dictation status, today's dictations, and usage.</summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Sets the size of both waveform arrays and the range of the shift in the timer tick.
    /// </summary>
    private const int LiveBarCount = 28;

    private readonly Rectangle[] _liveBars = new Rectangle[LiveBarCount];
    /// <summary>
    /// Holds one level per bar, from 0 to 1, with the oldest at index 0 and the newest at the last
    /// index.
    /// </summary>
    private readonly double[] _liveLevels = new double[LiveBarCount];
    /// <summary>
    /// At 50 ms per tick, the 28 bars show about 1.4 seconds of recent audio level.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private bool _searching;
    /// <summary>
    /// Built the first time Processing is seen and reused after that.
    /// </summary>
    private Storyboard? _spin;

    public HomeView()
    {
        InitializeComponent();

        // ---- Live audio bars
        for (var i = 0; i < LiveBarCount; i++)
        {
            // Each bar starts at the 4 px minimum height that the tick also uses as its floor. A 5
            // px left gap separates every bar except the first.
            var bar = new Rectangle
            {
                Width = 4, Height = 4, RadiusX = 2, RadiusY = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(i == 0 ? 0 : 5, 0, 0, 0),
            };
            // A resource reference, rather than a fixed brush, lets the fill follow later changes
            // to AccentBrush.
            bar.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _liveBars[i] = bar;
            LiveWave.Children.Add(bar);
        }

        _liveTimer.Tick += (_, _) =>
        {
            // Shifts every level one slot toward index 0 and drops the oldest, so the waveform
            // scrolls left.
            Array.Copy(_liveLevels, 1, _liveLevels, 0, LiveBarCount - 1);
            // Scales the level by 2.2 and caps it at 1. A level of 0.3 gives 0.66 and a bar height
            // of 29.04; a level of 0.5 gives 1.1, capped to 1, so 44 px. Zero stays at the 4 px
            // floor.
            _liveLevels[LiveBarCount - 1] = Math.Min(1.0, App.Current.Dictation.Level * 2.2);
            for (var i = 0; i < LiveBarCount; i++)
                _liveBars[i].Height = Math.Max(4, _liveLevels[i] * 44);
        };

        var dictation = App.Current.Dictation;
        // A result and a state change both refresh the same panels, because the result card reads
        // LastOutcome.
        dictation.StateChanged += (_, _) => Ui.Run(RefreshDictation);
        dictation.Result += _ => Ui.Run(RefreshDictation);

        HistoryStore.Changed += () => Ui.Run(RefreshHistory);
        PlanStore.Changed += () => Ui.Run(RefreshPlan);
        UpdateChecker.AvailableChanged += () => Ui.Run(RefreshUpdate);
        AuthStore.SessionChanged += () => Ui.Run(RefreshWelcome);
        // Only the three settings shown in the hint texts rebuild them; other setting names are
        // ignored.
        Settings.Changed += name =>
        {
            if (name is nameof(Settings.TargetLanguage) or nameof(Settings.TranslateShortcut)
                or nameof(Settings.EnhanceShortcut)) Ui.Run(RefreshHints);
        };

        // The initial pass fills every control before any event has fired.
        RefreshWelcome();
        RefreshHints();
        RefreshDictation();
        RefreshHistory();
        RefreshPlan();
        RefreshUpdate();
        SetupCard.Visibility = Settings.FirstRunDone ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshWelcome()
    {
        // When no first name can be derived, the greeting falls back to the plain text.
        var name = Ui.FirstName(AuthStore.Session?.Email);
        Welcome.Text = name is null ? "Welcome back" : "Welcome back, " + name;
    }

    private void RefreshHints()
    {
        var lang = Settings.TargetLanguage;
        var translateKey = Settings.TranslateShortcut.Display;
        var enhanceKey = Settings.EnhanceShortcut.Display;
        TranslateLabel.Text = "Translate to " + lang;
        IdleHint.Text = $"Or hold {translateKey} inside any app — the {lang} text is pasted where your cursor is.";

        // Clearing first stops a settings-driven rebuild from duplicating the three rows.
        SetupRows.Children.Clear();
        SetupRows.Children.Add(SetupRow("\uE765",
            "Hold " + translateKey + ", speak Persian, let go",
            $"The {lang} translation is pasted right where your cursor is. Hold {enhanceKey} instead to get polished, polite Persian."));
        SetupRows.Children.Add(SetupRow("\uE720",
            "Or click the mic in the floating capsule",
            "The small dark bar at the bottom of the screen: click the mic to start, ✓ to finish, ✕ to cancel. Drag it anywhere."));
        SetupRows.Children.Add(SetupRow("\uE72E",
            "Let Windows use your microphone",
            "If nothing is heard, check Settings → Privacy & security → Microphone → \"Let desktop apps access your microphone\"."));
    }

    /// <summary>
    /// Builds a two-column row: a 46 px column for the 34 px icon chip, and a star column where the
    /// title and subtitle wrap.
    /// </summary>
    private static UIElement SetupRow(string glyph, string title, string subtitle)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var chip = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top };
        chip.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
        chip.Child = Ui.Glyph(glyph, 16, "MutedBrush");
        ((TextBlock)chip.Child).HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(chip);

        var text = new StackPanel();
        text.Children.Add(Ui.Text(title, 14, FontWeights.Medium, "TextBrush", wrap: true));
        var sub = Ui.Text(subtitle, 12.5, null, "MutedBrush", wrap: true);
        sub.LineHeight = 17;
        text.Children.Add(sub);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private void RefreshDictation()
    {
        var dictation = App.Current.Dictation;
        var lang = Settings.TargetLanguage;
        var enhancing = dictation.Mode == OutputMode.Enhance;

        // Exactly one panel shows for Idle, Recording or Processing; any other state collapses all
        // three.
        IdlePanel.Visibility = dictation.State == Dictation.DictationState.Idle ? Visibility.Visible : Visibility.Collapsed;
        RecordingPanel.Visibility = dictation.State == Dictation.DictationState.Recording ? Visibility.Visible : Visibility.Collapsed;
        ProcessingPanel.Visibility = dictation.State == Dictation.DictationState.Processing ? Visibility.Visible : Visibility.Collapsed;
        RecordingTitle.Text = enhancing ? "Listening — polishing in Persian" : "Listening — translating to " + lang;
        ProcessingTitle.Text = enhancing ? "Polishing…" : "Translating…";

        if (dictation.State == Dictation.DictationState.Recording)
        {
            // Zeroing the levels makes each recording start flat instead of replaying the previous
            // session's tail.
            Array.Clear(_liveLevels);
            _liveTimer.Start();
        }
        else _liveTimer.Stop();

        if (dictation.State == Dictation.DictationState.Processing)
        {
            if (_spin is null)
            {
                var rotate = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // The property path needs Spinner to have a RenderTransform with an Angle
                // property.
                Storyboard.SetTarget(rotate, Spinner);
                Storyboard.SetTargetProperty(rotate, new PropertyPath("RenderTransform.Angle"));
                _spin = new Storyboard();
                _spin.Children.Add(rotate);
            }
            // Begin with isControllable true, so the later Stop(this) on the same object can halt
            // the endless animation.
            _spin.Begin(this, true);
        }
        else _spin?.Stop(this);

        // The result shows only while idle, so starting a new recording hides the previous
        // outcome.
        if (dictation.LastOutcome is { } outcome && dictation.State == Dictation.DictationState.Idle)
        {
            ResultPanel.Visibility = Visibility.Visible;
            ResultLabel.Text = Ui.ModeLabel(outcome.Mode).ToUpperInvariant();
            ResultText.Text = outcome.Text;
        }
        else ResultPanel.Visibility = Visibility.Collapsed;
    }

    private void RefreshHistory()
    {
        StatWords.Text = Ui.CompactNumber(HistoryStore.TotalWords);
        StatWpm.Text = HistoryStore.WordsPerMinute.ToString();
        var days = HistoryStore.DaysUsed;
        StatDays.Text = days.ToString();
        // Uses the singular only for exactly 1, so 0 reads "0 days".
        StatDaysLabel.Text = days == 1 ? "day" : "days";

        var today = DateOnly.FromDateTime(DateTime.Now);
        // Trimming makes a whitespace-only query count as empty, so all of today's items show.
        var query = SearchBox.Text.Trim();
        var todayItems = HistoryStore.Items
            .Where(t => t.LocalDate == today)
            .Where(t => query.Length == 0 || t.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The empty card tells "no matches" (search glyph) apart from "nothing today" (mic glyph).
        if (todayItems.Count == 0)
        {
            TodayList.Content = EmptyHint(query.Length > 0 ? "No matches."
                : $"Nothing yet today. Hold {Settings.TranslateShortcut.Display} in any app, speak Persian — the {Settings.TargetLanguage} text lands here.",
                query.Length > 0 ? "\uE721" : "\uE720");
        }
        else TodayList.Content = TranscriptionList.Build(todayItems, Notice);
    }

    /// <summary>
    /// Builds a padded card with a muted glyph and wrapping text capped at 640 px. It is static and
    /// internal, so other views can reuse it.
    /// </summary>
    internal static Border EmptyHint(string text, string glyph)
    {
        var card = new Border { Padding = new Thickness(18) };
        card.SetResourceReference(FrameworkElement.StyleProperty, "ListBox");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Glyph(glyph, 20, "MutedBrush"));
        var label = Ui.Text(text, 13.5, null, "MutedBrush", wrap: true);
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.MaxWidth = 640;
        row.Children.Add(label);
        card.Child = row;
        return card;
    }

    private void RefreshPlan()
    {
        var info = PlanStore.Info;
        // Without plan info the whole panel is hidden and nothing else is updated.
        if (info is null) { PlanPanel.Visibility = Visibility.Collapsed; return; }
        PlanPanel.Visibility = Visibility.Visible;
        PlanTitle.Text = info.Title;
        PlanMeter.Visibility = Visibility.Collapsed;
        if (info.CreditWords is { } credits)
        {
            // N0 adds group separators, for example 12500 becomes "12,500" in an English culture.
            // Zero or a negative count shows the purchase prompt in DangerBrush.
            PlanText.Text = credits > 0 ? $"{credits:N0} words left in your pack" : "Get a word pack to keep talking.";
            PlanText.SetResourceReference(Control.ForegroundProperty, credits > 0 ? "MutedBrush" : "DangerBrush");
        }
        else
        {
            // With no word count, both pro and trial plans read as unlimited, and only the wording
            // differs.
            PlanText.Text = info.IsPro ? "Unlimited words." : "Unlimited words during your trial.";
            PlanText.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        }
        UpgradeLink.Visibility = info.IsPro ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshUpdate()
    {
        var info = UpdateChecker.Available;
        UpdateCard.Visibility = info is null ? Visibility.Collapsed : Visibility.Visible;
        if (info is null) return;
        UpdateTitle.Text = "Dalrotec " + info.Version + " is available";
        // Null or empty notes leave the text empty and collapse the notes line.
        UpdateNotes.Text = info.Notes ?? "";
        UpdateNotes.Visibility = string.IsNullOrEmpty(info.Notes) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns the first open MainWindow, or null, in which case Notice and the other Main calls do
    /// nothing.
    /// </summary>
    private static MainWindow? Main => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
    private static void Notice(string text) => Main?.Notice(text);

    // ---- Handlers

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // Acts only if an update is still available when clicked.
        if (UpdateChecker.Available is { } info) App.Current.OfferUpdate(info, userInitiated: true);
    }

    private void MicSettings_Click(object sender, RoutedEventArgs e) =>
        WindowsIntegration.OpenUrl("ms-settings:privacy-microphone");

    private void SetupDone_Click(object sender, RoutedEventArgs e)
    {
        Settings.FirstRunDone = true;
        SetupCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The outcome from these buttons appears in ResultPanel once the state returns to Idle with a
    /// LastOutcome.
    /// </summary>
    private void Translate_Click(object sender, RoutedEventArgs e) => App.Current.Dictation.Start(OutputMode.Translate, autoPaste: false);
    private void Enhance_Click(object sender, RoutedEventArgs e) => App.Current.Dictation.Start(OutputMode.Enhance, autoPaste: false);
    private void Cancel_Click(object sender, RoutedEventArgs e) => App.Current.Dictation.Cancel();
    private void Done_Click(object sender, RoutedEventArgs e) => App.Current.Dictation.StopAndTranslate();

    private void CopyResult_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no outcome to copy.
        if (App.Current.Dictation.LastOutcome is not { } outcome) return;
        Paster.CopyToClipboard(outcome.Text);
        Main?.Notice("Copied");
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e) => Main?.ShowPlans();

    private void SearchToggle_Click(object sender, RoutedEventArgs e)
    {
        _searching = !_searching;
        SearchBox.Visibility = _searching ? Visibility.Visible : Visibility.Collapsed;
        SearchToggle.Content = _searching ? "\uE711" : "\uE721"; // close : search
        // Clearing the text raises TextChanged, which already refreshes the list. The explicit
        // call below covers opening, where the text does not change.
        if (_searching) SearchBox.Focus(); else SearchBox.Text = "";
        RefreshHistory();
    }

    /// <summary>
    /// Every edit re-filters today's list through RefreshHistory.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) => RefreshHistory();
}
