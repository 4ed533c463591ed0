/*
 * Hosts the main window, which shows either a login view or a signed-in shell with three navigable
 * pages, a plan chip, a plans modal and a timed notice bar. AuthStore, PlanStore and Theme change
 * events are wrapped in Ui.Run and lead to RefreshSession, RefreshPlanChip and ApplyTitleBar. The
 * constructor also calls RefreshSession once, so the window starts out matching the current
 * session and plan. Closing only hides the window, so these subscriptions and the cached pages
 * stay alive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Dalrotec.Core;
using Dalrotec.Views;

namespace Dalrotec;

public partial class MainWindow : Window
{
    private LoginView? _login;
    /// <summary>
    /// The three pages are created once and reused, so switching tabs keeps each page's state. Only
    /// the login view is created on demand, and it is dropped after sign-in.
    /// </summary>
    private readonly HomeView _home = new();
    private readonly HistoryView _history = new();
    private readonly SettingsView _settings = new();
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };

    public MainWindow()
    {
        InitializeComponent();
        Page.Content = _home;
        // Each tick stops the timer and hides the bar, so a notice shows for one 3.5-second
        // interval unless Notice restarts it.
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); NoticeBar.Visibility = Visibility.Collapsed; };

        AuthStore.SessionChanged += () => Ui.Run(RefreshSession);
        PlanStore.Changed += () => Ui.Run(RefreshPlanChip);
        Theme.Changed += () => Ui.Run(ApplyTitleBar);
        RefreshSession();
    }

    // ---- Appearance ----

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only from this point on, so the first title bar styling happens
        // here.
        ApplyTitleBar();
    }

    private void ApplyTitleBar()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // A zero handle means there is no native window yet; a theme change arriving before
        // OnSourceInitialized then does nothing.
        if (handle != 0) Native.UseDarkTitleBar(handle, Theme.IsDark);
    }

    // The tray app keeps running in the background: closing just hides the window.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    // ---- Auth shell ----

    private void RefreshSession()
    {
        if (AuthStore.IsSignedIn)
        {
            Shell.Visibility = Visibility.Visible;
            LoginHost.Visibility = Visibility.Collapsed;
            // Clearing both the host content and the field releases the login view, so a later
            // sign-out builds a fresh one.
            LoginHost.Content = null;
            _login = null;
            AccountEmail.Text = AuthStore.Session?.Email ?? "";
            // Checking Home raises Nav_Checked when it was not already checked, which puts the
            // home page back in Page.
            NavHome.IsChecked = true;
        }
        else
        {
            // Any open plans sheet is closed so it does not remain over the login view.
            CloseModal();
            _login ??= new LoginView();
            LoginHost.Content = _login;
            LoginHost.Visibility = Visibility.Visible;
            Shell.Visibility = Visibility.Collapsed;
        }
        RefreshPlanChip();
    }

    // ---- Plan chip ----

    private void RefreshPlanChip()
    {
        var info = PlanStore.Info;
        if (info is null) { PlanChip.Visibility = Visibility.Collapsed; return; }
        PlanChip.Visibility = Visibility.Visible;
        // For example, a non-Pro plan with an active trial and 5 days left reads "Trial · 5d";
        // with no active trial it reads "Free".
        PlanChipText.Text = info.IsPro
            ? "Pro"
            : info.IsTrialActive ? $"Trial · {info.TrialDaysLeft}d" : "Free";
        // Resource references rather than fixed brushes let the chip colours follow later changes
        // to those theme resources.
        PlanChipBorder.SetResourceReference(Border.BackgroundProperty, info.IsPro ? "AccentBrush" : "InsetBrush");
        PlanChipText.SetResourceReference(TextBlock.ForegroundProperty, info.IsPro ? "OnAccentBrush" : "TextBrush");
    }

    // ---- Navigation ----

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (Page is null) return; // fires while the visual tree is still being built
        // Any other sender, including the Home button, shows the home page.
        if (ReferenceEquals(sender, NavHistory)) Page.Content = _history;
        else if (ReferenceEquals(sender, NavSettings)) Page.Content = _settings;
        else Page.Content = _home;
    }

    /// <summary>
    /// Going through the radio button lets Nav_Checked do the page switch, so the checked tab and
    /// the shown page stay in step.
    /// </summary>
    public void ShowSettings() => NavSettings.IsChecked = true;

    private void PlanChip_Click(object sender, RoutedEventArgs e) => ShowPlans();

    // ---- Plans modal ----

    public void ShowPlans()
    {
        // A new PlansView is built each time and given CloseModal as its way to dismiss itself.
        ModalContent.Content = new PlansView(CloseModal);
        ModalHost.Visibility = Visibility.Visible;
    }

    public void CloseModal()
    {
        ModalHost.Visibility = Visibility.Collapsed;
        ModalContent.Content = null;
    }

    private void ModalBackdrop_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseModal();
    /// <summary>
    /// Marking the routed mouse event handled stops it bubbling further, so a click on the sheet
    /// does not reach an enclosing handler such as the backdrop's.
    /// </summary>
    private void ModalSheet_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

    // ---- Toast ----

    public void Notice(string text, bool sticky = false)
    {
        NoticeText.Text = text;
        NoticeBar.Visibility = Visibility.Visible;
        // Stopping first makes a new notice get the full 3.5 seconds. A sticky notice leaves the
        // timer stopped, so the bar stays until a later non-sticky notice times out.
        _noticeTimer.Stop();
        if (!sticky) _noticeTimer.Start();
    }
}
