/*
 * Binds the settings page to the Settings store in both directions. Controls write to Settings
 * when the user acts. A Settings.Changed handler pushes later changes to the target language, the
 * pill and both shortcuts back into their controls. Account and plan text is rebuilt from
 * AuthStore.Session and PlanStore.Info whenever either raises its change event. Language and
 * appearance use radio-button chips. The microphone combo puts "System default" at index 0, ahead
 * of the devices from Recorder.Devices. Notices and the plans sheet go through the first open
 * MainWindow.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>Preferences + account + plan, driven by Settings.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Set while LoadMicrophones clears and refills the combo, so the selection changes it causes
    /// don't write Settings.Microphone.
    /// </summary>
    private bool _loadingMics;

    /// <summary>
    /// Each recorder starts from the shortcut stored at construction; later values arrive through
    /// Set.
    /// </summary>
    private readonly ShortcutRecorder _translateRecorder = new(Settings.TranslateShortcut);
    private readonly ShortcutRecorder _enhanceRecorder = new(Settings.EnhanceShortcut);

    public SettingsView()
    {
        InitializeComponent();

        TranslateRecorderHost.Content = _translateRecorder;
        EnhanceRecorderHost.Content = _enhanceRecorder;
        _translateRecorder.Captured += shortcut => ApplyShortcut(shortcut, isTranslate: true);
        _enhanceRecorder.Captured += shortcut => ApplyShortcut(shortcut, isTranslate: false);

        BuildChips(LanguageChips, Settings.Languages, l => l, () => Settings.TargetLanguage,
                   v => Settings.TargetLanguage = v);
        // Capitalises only the first letter for display, so "dark" shows as "Dark" while the
        // stored value stays lowercase.
        BuildChips(AppearanceChips, new[] { "system", "light", "dark" },
                   v => char.ToUpperInvariant(v[0]) + v[1..],
                   () => Settings.Appearance, v => Settings.Appearance = v);

        LoadMicrophones();

        AuthStore.SessionChanged += () => Ui.Run(RefreshAccount);
        PlanStore.Changed += () => Ui.Run(RefreshAccount);
        // Only these four setting names are pushed back into controls. The remaining switches are
        // read into their controls once, below.
        Settings.Changed += name => Ui.Run(() =>
        {
            switch (name)
            {
                case nameof(Settings.TargetLanguage):
                    LanguageHint.Text = $"Persian → {Settings.TargetLanguage}";
                    SyncChips(LanguageChips, Settings.TargetLanguage);
                    break;
                case nameof(Settings.PillEnabled):
                    PillSwitch.IsChecked = Settings.PillEnabled;
                    break;
                case nameof(Settings.TranslateShortcut):
                    _translateRecorder.Set(Settings.TranslateShortcut);
                    break;
                case nameof(Settings.EnhanceShortcut):
                    _enhanceRecorder.Set(Settings.EnhanceShortcut);
                    break;
            }
        });

        LanguageHint.Text = $"Persian → {Settings.TargetLanguage}";
        PillSwitch.IsChecked = Settings.PillEnabled;
        AutoPasteSwitch.IsChecked = Settings.AutoPaste;
        SoundsSwitch.IsChecked = Settings.SoundsEnabled;
        LoginSwitch.IsChecked = Settings.LaunchAtLogin;
        VersionText.Text = "Version " + WindowsIntegration.AppVersion;

        RefreshAccount();
    }

    // MARK: - Pick-one chips

    private static void BuildChips(Panel host, IEnumerable<string> options, Func<string, string> label,
                                   Func<string> current, Action<string> select)
    {
        host.Children.Clear();
        // A group name unique to each host keeps the language and appearance chips in separate
        // radio groups, so picking one set doesn't uncheck the other.
        var group = "chips-" + host.GetHashCode();

        foreach (var option in options)
        {
            var chip = new RadioButton
            {
                Content = label(option),
                Tag = option,
                GroupName = group,
                IsChecked = option == current(),
            };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "Chip");
            var value = option;
            // When SyncChips checks a chip to match a value Settings already holds, this
            // comparison stops that value from being written back.
            chip.Checked += (_, _) => { if (current() != value) select(value); };
            host.Children.Add(chip);
        }
    }

    private static void SyncChips(Panel host, string value)
    {
        foreach (var chip in host.Children.OfType<RadioButton>())
            if ((string)chip.Tag == value && chip.IsChecked != true) chip.IsChecked = true;
    }

    // MARK: - Shortcuts

    private void ApplyShortcut(Shortcut shortcut, bool isTranslate)
    {
        // A captured shortcut that SameAs reports equal to the other action's shortcut is refused,
        // and the recorder returns to the stored value.
        var other = isTranslate ? Settings.EnhanceShortcut : Settings.TranslateShortcut;
        if (shortcut.SameAs(other))
        {
            Notice("That combination is already used by the other shortcut.");
            // Snap back to what's stored.
            (isTranslate ? _translateRecorder : _enhanceRecorder)
                .Set(isTranslate ? Settings.TranslateShortcut : Settings.EnhanceShortcut);
            return;
        }

        if (isTranslate) Settings.TranslateShortcut = shortcut;
        else Settings.EnhanceShortcut = shortcut;
    }

    // MARK: - Microphone

    private void LoadMicrophones()
    {
        _loadingMics = true;
        MicrophoneCombo.Items.Clear();
        MicrophoneCombo.Items.Add("System default");

        var devices = Recorder.Devices();
        foreach (var device in devices) MicrophoneCombo.Items.Add(device);

        // The index is shifted by one for the "System default" entry. For devices ["A","B"] with
        // "B" stored, IndexOf gives 1 and SelectedIndex becomes 2. A name not in the list gives
        // -1, which selects 0.
        var index = devices.IndexOf(Settings.Microphone);
        MicrophoneCombo.SelectedIndex = index < 0 ? 0 : index + 1;
        _loadingMics = false;
    }

    // MARK: - Account & plan

    private void RefreshAccount()
    {
        EmailText.Text = AuthStore.Session?.Email ?? "Not signed in";

        var info = PlanStore.Info;
        PlanTitle.Text = info?.Title ?? "—";
        // With no info the hint is empty. A null CreditWords means unlimited. A positive count
        // shows the words left, and zero or below shows the no-words message.
        PlanHint.Text = info is { } p
            ? (p.CreditWords is { } credits
                ? (credits > 0 ? $"{credits:N0} words left in your pack — packs never expire."
                               : "No words left — get a pack to keep talking.")
                : "Unlimited words.")
            : "";

        // The plans link is hidden only when IsPro is true; a null info leaves it visible.
        SeePlans.Visibility = info?.IsPro == true ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Null when no MainWindow is open, in which case Notice and SeePlans_Click do nothing.
    /// </summary>
    private static MainWindow? Main =>
        Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

    private static void Notice(string text) => Main?.Notice(text);

    // MARK: - Handlers

    private void ResetTranslate_Click(object sender, RoutedEventArgs e) =>
        Settings.TranslateShortcut = Shortcut.DefaultTranslate();

    private void ResetEnhance_Click(object sender, RoutedEventArgs e) =>
        Settings.EnhanceShortcut = Shortcut.DefaultEnhance();

    private void Microphone_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingMics) return;
        // Index 0 ("System default") and -1 (no selection) both store an empty string; any other
        // index stores the device name.
        Settings.Microphone = MicrophoneCombo.SelectedIndex <= 0
            ? ""
            : (string)MicrophoneCombo.SelectedItem;
    }

    private void RefreshMics_Click(object sender, RoutedEventArgs e) => LoadMicrophones();

    private void Pill_Click(object sender, RoutedEventArgs e) =>
        Settings.PillEnabled = PillSwitch.IsChecked == true;

    private void AutoPaste_Click(object sender, RoutedEventArgs e) =>
        Settings.AutoPaste = AutoPasteSwitch.IsChecked == true;

    private void Sounds_Click(object sender, RoutedEventArgs e) =>
        Settings.SoundsEnabled = SoundsSwitch.IsChecked == true;

    private void Login_Click(object sender, RoutedEventArgs e) =>
        Settings.LaunchAtLogin = LoginSwitch.IsChecked == true;

    private void SeePlans_Click(object sender, RoutedEventArgs e) => Main?.ShowPlans();

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Any running dictation is cancelled before AuthStore.SignOut is called.
        App.Current.Dictation.Cancel();
        AuthStore.SignOut();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await so a second click can't start a parallel
        // check. It is restored before the outcome is handled.
        CheckUpdates.IsEnabled = false;
        CheckUpdates.Content = "Checking…";

        var outcome = await UpdateChecker.CheckAsync(WindowsIntegration.AppVersion);

        CheckUpdates.IsEnabled = true;
        CheckUpdates.Content = "Check for updates";

        switch (outcome.Result)
        {
            // An Available result without Info falls through to default and is reported as a
            // failed check.
            case UpdateChecker.Result.Available when outcome.Info != null:
                App.Current.OfferUpdate(outcome.Info, userInitiated: true);
                break;

            case UpdateChecker.Result.UpToDate:
                Notice("You're on the latest version.");
                break;

            default:
                Notice("Couldn't check for updates. Try again later.");
                break;
        }
    }
}
