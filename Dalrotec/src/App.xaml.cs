using System.IO;
using System.Windows;
using System.Windows.Threading;
using Dalrotec.Core;
using Microsoft.Win32;

namespace Dalrotec;

/// <summary>
/// Process lifecycle: single instance, crash logging, the tray host, the overlay, the keyboard hook, the
/// dictation state machine, automatic updates, and the pieces that join them.
///
/// Everything that touches on-screen state runs on this process's UI thread — hotkeys arrive from the
/// low-level hook thread and are posted to the dispatcher before anything else happens.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Typed shortcut so other code can reach Dictation, Overlay, HotKeys and Tray without casting.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// These are assigned only in OnStartup. A secondary instance returns before that point, so in
    /// that process they stay null despite the null! initializer.
    /// </summary>
    internal Dictation Dictation { get; private set; } = null!;
    internal Dalrotec.Overlay.OverlayWindow Overlay { get; private set; } = null!;
    internal HotKeyManager HotKeys { get; private set; } = null!;
    internal Tray Tray { get; private set; } = null!;

    /// <summary>
    /// Created on first use by ShowMainWindow and reused afterwards. It is null until then, so
    /// every use goes through ?. or a null check.
    /// </summary>
    MainWindow? _main;
    DispatcherTimer? _updateTimer;
    /// <summary>
    /// Set by the first update dialog. From then on, automatic checks only raise a tray
    /// notification instead of another modal prompt.
    /// </summary>
    bool _updatePromptShown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A relaunch after an update passes --updated, which gives TryAcquire an 8-second timeout
        // instead of the plain call.
        var args = e.Args;

        // A second launch (or a dalrotec:// callback) hands off to the copy that's already running.
        if (!(args.Contains("--updated") ? SingleInstance.TryAcquire(TimeSpan.FromSeconds(8)) : SingleInstance.TryAcquire()))
        {
            SingleInstance.SendToPrimary(args);
            Shutdown();
            return;
        }

        // UI-thread exceptions are marked handled after logging, so the app keeps running. The
        // AppDomain handler below can only log.
        DispatcherUnhandledException += (_, ex) =>
        {
            WindowsIntegration.Log("Unhandled: " + ex.Exception);
            ex.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => WindowsIntegration.Log("Fatal: " + ex.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            WindowsIntegration.Log("Task: " + ex.Exception);
            ex.SetObserved();
        };

        // Set before anything below makes a request (plan refresh, update checks), so every
        // request carries the app version.
        Dalrotec.Core.Http.UserAgent = "Dalrotec-Windows/" + WindowsIntegration.AppVersion;
        var dataDir = WindowsIntegration.DataDir;
        Settings.Init(dataDir);
        HistoryStore.Init(dataDir);
        // The session is persisted through DPAPI in session.dat inside the same data directory as
        // settings and history.
        AuthStore.Init(new DpapiSecretStore(Path.Combine(dataDir, "session.dat")));
        Updater.CleanupOld();

        // Runs after Settings.Init because ApplyLaunchAtLogin, and Theme.Apply below, read stored
        // settings.
        WindowsIntegration.RegisterProtocol();
        WindowsIntegration.ApplyLaunchAtLogin(Settings.LaunchAtLogin);

        Theme.Apply();

        // Pick up Windows light/dark changes while the app is running (only used when Appearance is "system").
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            // Only re-applies the theme when the appearance follows Windows; an explicit light or
            // dark choice ignores system changes.
            if (Settings.Appearance == "system") Ui.Run(Dalrotec.Theme.Apply);
        };

        // WireDictation's handlers call Tray, which is assigned further down. They run only on
        // state changes, which come from hotkeys dispatched after startup finishes.
        Dictation = new Dictation();
        Overlay = new Dalrotec.Overlay.OverlayWindow(Dictation);
        WireDictation();

        // Lets the hook swallow Esc only while a dictation is recording or processing.
        HotKeys = new HotKeyManager { IsDictationActive = () => Dictation.State != Dictation.DictationState.Idle };
        // Hold-to-talk: a press starts recording with auto-paste, a release stops and translates,
        // and Esc cancels.
        HotKeys.Pressed += mode => Dictation.Start(mode, autoPaste: true);
        HotKeys.Released += () => Dictation.StopAndTranslate();
        HotKeys.EscapePressed += () => Dictation.Cancel();
        // Loads the configured shortcuts before the hook is installed, so the first keystroke is
        // matched against them and not the defaults.
        HotKeys.Update(Settings.TranslateShortcut, Settings.EnhanceShortcut);
        HotKeys.Install();

        // The tray's three actions are: open the window, run a user-initiated update check, and
        // quit.
        Tray = new Tray(
            () => ShowMainWindow(),
            () => CheckForUpdates(userInitiated: true),
            () => Quit());

        Settings.Changed += OnSettingChanged;
        AuthStore.SessionChanged += () => Ui.Run(OnSessionChanged);

        // Started only after every component exists, so a forwarded launch can be handled at once;
        // each message is posted to the UI thread.
        SingleInstance.StartServer(message => Ui.Run(() => HandleArgs(message, fromOtherInstance: true)));
        var minimized = args.Contains("--minimized");
        HandleArgs(args, fromOtherInstance: false);
        // The window stays hidden only with --minimized while already signed in; otherwise it is
        // shown so the user can sign in.
        if (!minimized || !AuthStore.IsSignedIn) ShowMainWindow();

        if (args.Contains("--updated")) Ui.Run(() => _main?.Notice("Updated to Dalrotec " + WindowsIntegration.AppVersion));
        if (AuthStore.IsSignedIn) PlanStore.RefreshAsync();
        RefreshOverlay();

        // The first tick fires after 8 seconds and then stretches the interval to 24 hours, so
        // later checks run daily.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _updateTimer.Tick += (_, _) =>
        {
            _updateTimer.Interval = TimeSpan.FromHours(24);
            CheckForUpdates(userInitiated: false);
        };
        _updateTimer.Start();
    }

    void WireDictation()
    {
        // Mirrors each transition in the tray status and the overlay.
        Dictation.StateChanged += (state, mode) =>
        {
            switch (state)
            {
                // Back to idle: clears the tray status and restores the pill, or hides the overlay
                // if the pill is disabled.
                case Dictation.DictationState.Idle:
                    Tray.SetStatus("");
                    RefreshOverlay();
                    break;
                case Dictation.DictationState.Recording:
                    Tray.SetStatus("recording");
                    Overlay.ShowRecording();
                    break;
                case Dictation.DictationState.Processing:
                    Tray.SetStatus("translating");
                    Overlay.ShowProcessing(mode == OutputMode.Enhance ? "Polishing…" : "Translating…");
                    break;
            }
        };
        // An undoable cancel shows the cancel toast; otherwise the overlay returns to its idle
        // look.
        Dictation.Cancelled += undoable =>
        {
            if (undoable) Overlay.ShowCancelToast(5);
            else RefreshOverlay();
        };
        // The hint appears only when auto-paste is on but the text wasn't pasted, the pill is
        // enabled, and the main window isn't active.
        Dictation.Result += outcome =>
        {
            // When we couldn't paste for the user, the clipboard still has the text — say so once.
            if (!outcome.Pasted && Settings.AutoPaste && Settings.PillEnabled && !(_main?.IsActive ?? false))
                Overlay.ShowMessage("Copied — press Ctrl+V to paste it.", null, null, 5);
        };
        // Signed out, the user gets a sign-in prompt with an Open action. With the main window
        // visible and active, the error shows there; otherwise it shows on the overlay.
        Dictation.Error += message =>
        {
            if (!AuthStore.IsSignedIn)
                Overlay.ShowMessage("Sign in to use Dalrotec.", "Open", () => ShowMainWindow(), 5);
            else if (_main is not null && _main.IsVisible && _main.IsActive)
                _main.Notice(message);
            else
                Overlay.ShowMessage(message, null, null, 5);
        };
    }

    /// <summary>
    /// Does nothing during recording or processing, so the live recording or processing display is
    /// never replaced by the pill.
    /// </summary>
    internal void RefreshOverlay()
    {
        if (Dictation.State != Dictation.DictationState.Idle) return;
        if (Settings.PillEnabled) Overlay.ShowPill();
        else Overlay.HideAll();
    }

    /// <summary>
    /// Setting names are compared with nameof, so renaming a property keeps the match. Names not
    /// listed are ignored.
    /// </summary>
    void OnSettingChanged(string name)
    {
        Ui.Run(() =>
        {
            switch (name)
            {
                case nameof(Settings.TranslateShortcut):
                case nameof(Settings.EnhanceShortcut):
                    HotKeys.Update(Settings.TranslateShortcut, Settings.EnhanceShortcut);
                    Tray.RefreshHints();
                    break;
                case nameof(Settings.PillEnabled):
                    RefreshOverlay();
                    break;
                case nameof(Settings.Appearance):
                    Theme.Apply();
                    break;
                case nameof(Settings.LaunchAtLogin):
                    WindowsIntegration.ApplyLaunchAtLogin(Settings.LaunchAtLogin);
                    break;
            }
        });
    }

    /// <summary>
    /// Losing the session brings up the main window so the user can sign in again.
    /// </summary>
    void OnSessionChanged()
    {
        if (AuthStore.IsSignedIn) PlanStore.RefreshAsync();
        else ShowMainWindow();
    }

    void HandleArgs(string[] args, bool fromOtherInstance)
    {
        var callback = args.FirstOrDefault(a => a.StartsWith("dalrotec://", StringComparison.OrdinalIgnoreCase));
        if (callback is not null) { _ = HandleCallbackAsync(callback); return; }
        if (fromOtherInstance) ShowMainWindow();
    }

    /// <summary>
    /// The callback is awaited off the UI thread and then posted back. The window is shown either
    /// way, and the sign-in notice appears only if the callback was handled and a session now
    /// exists.
    /// </summary>
    async Task HandleCallbackAsync(string url)
    {
        var handled = await AuthStore.HandleCallbackAsync(url);
        Ui.Run(() =>
        {
            ShowMainWindow();
            if (handled && AuthStore.IsSignedIn)
                _main?.Notice("Signed in as " + AuthStore.Session?.Email);
        });
    }

    /// <summary>
    /// Reuses one window, makes it Application.MainWindow, and restores it from minimized before
    /// showing and activating it.
    /// </summary>
    internal void ShowMainWindow()
    {
        _main ??= new MainWindow();
        MainWindow = _main;
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Show();
        _main.Activate();
    }

    // ------------------------------ updates -------------------------------------------------------

    internal void CheckForUpdates(bool userInitiated)
    {
        // Runs the check on the thread pool and posts the outcome to the UI thread. Automatic
        // checks stay silent when up to date or failed; user-initiated ones always report.
        _ = Task.Run(async () =>
        {
            var outcome = await UpdateChecker.CheckAsync(WindowsIntegration.AppVersion);
            Ui.Run(() =>
            {
                switch (outcome.Result)
                {
                    case UpdateChecker.Result.Available:
                        // An Available result without Info is ignored.
                        if (outcome.Info is not null) OfferUpdate(outcome.Info, userInitiated);
                        break;
                    case UpdateChecker.Result.UpToDate:
                        if (userInitiated)
                        {
                            ShowMainWindow();
                            _main?.Notice("You're on the latest version.");
                        }
                        break;
                    case UpdateChecker.Result.Failed:
                        if (userInitiated)
                        {
                            ShowMainWindow();
                            _main?.Notice("Couldn't check for updates. Try again later.");
                        }
                        break;
                }
            });
        });
    }

    /// <summary>
    /// The first offer, or any user-initiated one, shows a modal Yes/No dialog. For example, if the
    /// 8-second check shows the dialog and the user picks No, the check 24 hours later only sends a
    /// tray notification.
    /// </summary>
    internal void OfferUpdate(UpdateInfo info, bool userInitiated)
    {
        if (!userInitiated && _updatePromptShown)
        {
            Tray.Notify("Dalrotec " + info.Version + " is available", "Open Dalrotec to install the update.");
            return;
        }
        _updatePromptShown = true;

        ShowMainWindow();
        // Release notes, when present, go after a blank line.
        var notes = string.IsNullOrEmpty(info.Notes) ? "" : "\n\n" + info.Notes;
        var question = $"You have {WindowsIntegration.AppVersion}. Dalrotec can download and install the update, then restart itself.{notes}";
        if (MessageBox.Show(_main, question, "Dalrotec " + info.Version + " is available",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            _ = InstallUpdateAsync(info);
    }

    internal async Task InstallUpdateAsync(UpdateInfo info)
    {
        _main?.Notice("Downloading the update…", sticky: true);
        // The fraction becomes a truncated percentage, so 0.375 shows as 37%.
        var progress = new Progress<double>(p => _main?.Notice($"Downloading the update… {(int)(p * 100)}%", sticky: true));
        // If the download or install fails, the download page opens in the browser instead.
        if (!await Updater.DownloadAndInstallAsync(info, progress))
        {
            _main?.Notice("The update couldn't be installed automatically — opening the download page.");
            WindowsIntegration.OpenUrl(info.Url);
        }
    }

    /// <summary>
    /// Cancels any dictation and deletes a recording held for Undo, then removes the hook, the tray
    /// icon and the overlay. Errors are swallowed so that Shutdown always runs.
    /// </summary>
    internal void Quit()
    {
        try
        {
            Dictation.Cancel();
            Dictation.DiscardPending();
            HotKeys.Dispose();
            Tray.Dispose();
            Overlay.Close();
        }
        catch { }
        Shutdown();
    }
}
