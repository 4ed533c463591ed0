/*
 * Runs a small non-activating overlay that switches between an idle pill, a recording display with
 * live level bars, a processing spinner, an undo countdown toast, a transient message, and two
 * slide-up menus. Each Show method stops the timers and animations of the other states, then calls
 * ShowOnly, which collapses every other panel, shows the window and re-places it. While recording,
 * a 50 ms timer feeds the dictation level into a rolling buffer that sets the bar heights. When
 * the message or toast timer runs out, it asks the app to refresh the overlay. Dragging past a
 * small threshold moves the window and saves its bottom centre, which Position then clamps to the
 * work area.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dalrotec.Core;
using Native = Dalrotec.Core.Native;

namespace Dalrotec.Overlay;

public partial class OverlayWindow
{
    /// <summary>
    /// Fourteen 3-unit bars with 3.5-unit gaps between them span 14×3 + 13×3.5 = 87.5 units, and a
    /// level of 1.0 draws a bar 22 units tall.
    /// </summary>
    private const int BarCount = 14;
    private const double BarWidth = 3;
    private const double BarGap = 3.5;
    private const double BarMaxHeight = 22;

    private readonly Dictation _dictation;
    /// <summary>
    /// Kept apart from the button so MessageAction_Click can run it after the panel has been
    /// replaced.
    /// </summary>
    private Action? _messageAction;
    private Storyboard? _spin;
    private Point _pressScreen;
    private Point _pressWindow;
    /// <summary>
    /// _maybeDrag is set from press to release, while _dragging is true only while DragMove's own
    /// loop is running.
    /// </summary>
    private bool _maybeDrag;
    private bool _dragging;

    /// <summary>
    /// Twenty samples a second, so the 14 bars show roughly the last 0.7 seconds.
    /// </summary>
    private readonly DispatcherTimer _levelTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _messageTimer = new();
    private readonly DispatcherTimer _toastTimer = new();
    private readonly DispatcherTimer _menuTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Index 0 holds the oldest sample and the last index the newest. Each entry is in the range 0
    /// to 1.
    /// </summary>
    private readonly double[] _levels = new double[BarCount];
    private readonly Rectangle[] _bars = new Rectangle[BarCount];

    internal OverlayWindow(Dictation dictation)
    {
        _dictation = dictation;
        InitializeComponent();

        for (var i = 0; i < BarCount; i++)
        {
            // The starting height of 3 matches the floor that Render applies, so a silent bar
            // looks the same before and after the first tick.
            var bar = new Rectangle
            {
                Width = BarWidth,
                Height = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(i == 0 ? 0 : BarGap, 0, 0, 0)
            };
            // The margin is only on the left of bars after the first, so gaps fall between bars
            // and not at the ends.
            _bars[i] = bar;
            WaveBars.Children.Add(bar);
        }

        _levelTimer.Tick += (_, _) => PushLevel(_dictation.Level);

        _messageTimer.Tick += (_, _) =>
        {
            // The visibility check skips the refresh if another state has already replaced the
            // message.
            _messageTimer.Stop();
            if (Message.Visibility == Visibility.Visible)
                App.Current.RefreshOverlay();
        };

        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            // DiscardPending runs when the countdown ends even if the toast is no longer visible.
            // The refresh only happens if the toast is still showing.
            _dictation.DiscardPending();
            if (Toast.Visibility == Visibility.Visible)
                App.Current.RefreshOverlay();
        };

        _menuTimer.Tick += (_, _) =>
        {
            _menuTimer.Stop();
            // The menus only close if the cursor has not come back and one of them is still open.
            // ShowPill collapses both through ShowOnly.
            if (!IsMouseOver && (MenuPanel.Visibility == Visibility.Visible || LanguagePanel.Visibility == Visibility.Visible))
                ShowPill();
        };

        // Re-place the pill whenever its size or the work area changes, so a
        // resolution or DPI change can't leave it off screen.
        SizeChanged += (_, _) => Position();
        // Position is queued on the window's dispatcher rather than run inside the
        // system-parameter event itself.
        SystemParameters.StaticPropertyChanged += (_, _) => Dispatcher.BeginInvoke(Position);

        // Slide back down 1.5s after the cursor leaves the bar.
        MouseLeave += (_, _) => _menuTimer.Start();
        MouseEnter += (_, _) => _menuTimer.Stop();

        // The translate hints show the bound key and the current target language.
        Settings.Changed += name =>
        {
            // Only a target-language change refreshes the hints here. Shortcut changes are picked
            // up when a menu opens, because ToggleMenu calls RefreshHints.
            if (name == nameof(Settings.TargetLanguage))
                Ui.Run(RefreshHints);
        };
        RefreshHints();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle only exists once the source is initialised, so the no-activate style
        // is applied here and not in the constructor.
        Native.MakeNoActivate(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    // MARK: States

    public void ShowPill()
    {
        StopToast();
        _levelTimer.Stop();
        _messageTimer.Stop();
        StopSpinner();
        ShowOnly(Pill);
    }

    public void ShowRecording()
    {
        StopToast();
        _messageTimer.Stop();
        StopSpinner();
        // A fresh take starts on a dead baseline rather than wherever the last one
        // left the bars, so nothing appears to hang over from the previous take.
        Array.Clear(_levels);
        // Render with a cleared buffer draws every bar at its 3-unit minimum.
        Render();
        WaveBars.Visibility = Visibility.Visible;
        Processing.Visibility = Visibility.Collapsed;
        ConfirmButton.Visibility = Visibility.Visible;
        ShowOnly(Hud);
        _levelTimer.Start();
    }

    public void ShowProcessing(string label)
    {
        _levelTimer.Stop();
        ProcessingLabel.Text = label;
        WaveBars.Visibility = Visibility.Collapsed;
        Processing.Visibility = Visibility.Visible;
        ConfirmButton.Visibility = Visibility.Hidden;   // keep its layout slot
        ShowOnly(Hud);
        StartSpinner();
    }

    /// <summary>Voice pill offering a 5-second window to take a mis-speak back.</summary>
    public void ShowCancelToast(double seconds = 5)
    {
        _levelTimer.Stop();
        StopSpinner();
        ShowOnly(Toast);

        // Shrink the countdown bar over the hold. Clear any earlier animation first.
        CountdownScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CountdownScale.ScaleX = 1;
        // HoldEnd keeps the bar at zero width until StopToast or the next toast clears the
        // animation.
        var shrink = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(seconds)) { FillBehavior = FillBehavior.HoldEnd };
        CountdownScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);

        // Keep the timer length and the animation on the same clock.
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    /// <summary>
    /// A transient notice in the pill — transcription failures, hotkey conflicts, “Copied”.
    /// </summary>
    public void ShowMessage(string text, string? actionLabel = null, Action? action = null, double seconds = 5)
    {
        _levelTimer.Stop();
        StopToast();
        StopSpinner();

        MessageText.Text = text;
        // The action is stored even without a label, but the button is shown only when both are
        // given.
        _messageAction = action;
        if (actionLabel != null && action != null)
        {
            MessageAction.Content = actionLabel;
            MessageAction.Visibility = Visibility.Visible;
        }
        else
        {
            MessageAction.Visibility = Visibility.Collapsed;
        }

        ShowOnly(Message);
        _messageTimer.Interval = TimeSpan.FromSeconds(seconds);
        _messageTimer.Start();
    }

    public void HideAll()
    {
        _levelTimer.Stop();
        _messageTimer.Stop();
        StopToast();
        StopSpinner();
        // Hide keeps the window alive so a later ShowOnly can show it again.
        Hide();
    }

    private void ShowOnly(UIElement panel)
    {
        // This list must name every panel, or a panel left out could stay visible alongside the
        // new one.
        foreach (var p in new UIElement[] { MenuPanel, LanguagePanel, Pill, Hud, Toast, Message })
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;

        if (!IsVisible) Show();
        Position();
    }

    private void StopToast()
    {
        _toastTimer.Stop();
        CountdownScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
    }

    private void StartSpinner()
    {
        if (_spin == null)
        {
            // The storyboard is built once and reused on every later start.
            var a = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            Storyboard.SetTarget(a, Spinner);
            // The path expects Spinner's RenderTransform to have an Angle property, such as a
            // RotateTransform.
            Storyboard.SetTargetProperty(a, new PropertyPath("RenderTransform.Angle"));
            _spin = new Storyboard();
            _spin.Children.Add(a);
        }
        // Passing true makes the storyboard controllable, which is what lets StopSpinner stop it
        // on this window.
        _spin.Begin(this, true);
    }

    private void StopSpinner() => _spin?.Stop(this);

    // MARK: Placement

    private void Position()
    {
        var work = SystemParameters.WorkArea;
        // Before the first layout ActualWidth is 0, so the declared size is used. If that is NaN,
        // placement waits for SizeChanged.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(width) || double.IsNaN(height)) return;

        // The saved point is the bottom centre of the pill.
        double anchorX = double.IsNaN(Settings.PillX) ? work.Left + work.Width / 2 : Settings.PillX;
        double anchorY = double.IsNaN(Settings.PillY) ? work.Bottom + 6 : Settings.PillY;
        double x = anchorX - width / 2;
        double y = anchorY - height;

        // The allowance lets the pill hug the edge, partly hidden.
        x = Math.Max(work.Left - 20, Math.Min(x, work.Right - width + 20));
        // With the same numbers, x is kept between -20 and 1740, and y is kept between the work
        // area's top and 1030.
        y = Math.Max(work.Top, Math.Min(y, work.Bottom - height + 30));

        Left = x;
        Top = y;
    }

    // MARK: Waveform

    private void PushLevel(double level)
    {
        // Shifting left drops the oldest sample and frees the last slot for the new one.
        Array.Copy(_levels, 1, _levels, 0, BarCount - 1);
        // Boosted then clamped, so ordinary speech uses the whole range and a shout
        // fills it rather than overflowing.
        _levels[^1] = Math.Min(1.0, level * 2.2);
        Render();
    }

    private void Render()
    {
        for (var i = 0; i < BarCount; i++)
            _bars[i].Height = Math.Max(BarWidth, _levels[i] * BarMaxHeight);
    }

    // MARK: Hints & dragging

    private void RefreshHints()
    {
        TranslateHint.Content = $"Mic / {Settings.TranslateShortcut.Display} — translate to {Settings.TargetLanguage}";
        EnhanceHint.Content = $"✦ / {Settings.EnhanceShortcut.Display} — polish in Persian";
        MicButton.ToolTip = $"Translate to {Settings.TargetLanguage} (hold {Settings.TranslateShortcut.Display})";
    }

    protected override void OnPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // Screen coordinates are used so that the window moving does not change the measured
        // distance.
        _pressScreen = PointToScreen(e.GetPosition(this));
        _pressWindow = new Point(Left, Top);
        _maybeDrag = true;
        _dragging = false;
    }

    protected override void OnPreviewMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (!_maybeDrag || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        var now = PointToScreen(e.GetPosition(this));
        var dx = now.X - _pressScreen.X;
        var dy = now.Y - _pressScreen.Y;
        // Movement of under 5 units on both axes is treated as a click, so buttons inside the pill
        // still get it.
        if (!_dragging && Math.Abs(dx) < 5 && Math.Abs(dy) < 5) return;

        // DragMove runs its own mouse loop; afterwards the pill's bottom centre is saved.
        _maybeDrag = false;
        _dragging = true;
        // Marking the move handled keeps child controls from acting on it once a drag starts.
        e.Handled = true;
        // DragMove throws InvalidOperationException if the left button is no longer down. The
        // exception is ignored, and the position is saved anyway.
        try { DragMove(); } catch (InvalidOperationException) { }
        _dragging = false;

        // The saved point is the bottom centre, which matches the anchor that Position reads back.
        Settings.PillX = Left + ActualWidth / 2;
        Settings.PillY = Top + ActualHeight;
    }

    protected override void OnPreviewMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        _maybeDrag = false;
    }

    // MARK: Menus

    private void Menu_Click(object sender, RoutedEventArgs e) => ToggleMenu(MenuPanel);

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // The rows are rebuilt on every click, so the check mark follows the current target
        // language.
        LanguageRows.Children.Clear();
        foreach (var lang in Settings.Languages)
        {
            var chosen = Settings.TargetLanguage == lang;
            var row = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("MenuRow"),
                Content = (chosen ? "✓  " : "     ") + lang
            };
            // Picking a language slides the bar back down.
            row.Click += (_, _) => { Settings.TargetLanguage = lang; ShowPill(); };
            LanguageRows.Children.Add(row);
        }
        ToggleMenu(LanguagePanel);
    }

    private void ToggleMenu(System.Windows.Controls.Border which)
    {
        // Clicking the menu that is already open closes it. Opening one menu closes the other.
        if (which.Visibility == Visibility.Visible) { which.Visibility = Visibility.Collapsed; return; }

        RefreshHints();
        MenuPanel.Visibility = ReferenceEquals(which, MenuPanel) ? Visibility.Visible : Visibility.Collapsed;
        LanguagePanel.Visibility = ReferenceEquals(which, LanguagePanel) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Enhance_Click(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        _dictation.Toggle(OutputMode.Enhance, autoPaste: true);
    }

    private void Mic_Click(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        _dictation.Toggle(OutputMode.Translate, autoPaste: true);
    }

    private void CloseMenus()
    {
        MenuPanel.Visibility = Visibility.Collapsed;
        LanguagePanel.Visibility = Visibility.Collapsed;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _dictation.Cancel();
    private void Confirm_Click(object sender, RoutedEventArgs e) => _dictation.StopAndTranslate();

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        StopToast();
        // The overlay is refreshed here only when Undo returns false.
        if (!_dictation.Undo()) App.Current.RefreshOverlay();
    }

    private void OpenApp_Click(object sender, RoutedEventArgs e)
    {
        ShowPill();
        App.Current.ShowMainWindow();
    }

    private void HideBar_Click(object sender, RoutedEventArgs e)
    {
        ShowPill();   // don't leave the flyout open behind a bar that's about to vanish
        // ShowPill runs first so that neither menu stays open behind the bar that is being turned
        // off.
        Settings.PillEnabled = false;
    }

    private void Message_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragging) return;   // part of moving the pill, not acknowledging the notice
        _messageTimer.Stop();
        App.Current.RefreshOverlay();
    }

    private void MessageAction_Click(object sender, RoutedEventArgs e)
    {
        _messageTimer.Stop();
        // The action is captured before the refresh, since the refresh can show a new message that
        // replaces _messageAction.
        var action = _messageAction;
        App.Current.RefreshOverlay();
        action?.Invoke();
    }
}
