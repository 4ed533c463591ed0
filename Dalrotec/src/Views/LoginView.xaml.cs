/*
 * Presents a form that either signs an existing user in or creates an account, plus a Google
 * button that opens a browser sign-in. The _creatingAccount flag chooses which AuthStore call
 * Submit_Click makes and drives every mode-dependent label. The _busy flag blocks a second submit
 * while one is awaiting and disables the button through UpdateSubmit. Exceptions from AuthStore
 * calls appear in ErrorText, while Google errors arrive through the OAuthErrorChanged
 * subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalrotec.Core;

namespace Dalrotec.Views;

/// <summary>Email + Google sign-in.</summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// True in create-account mode; only ToggleMode_Click flips it, including the automatic flip
    /// after a successful sign-up.
    /// </summary>
    private bool _creatingAccount;
    private bool _busy;

    public LoginView()
    {
        InitializeComponent();

        // A Google sign-in may report an error at any time; show it as soon as it does.
        AuthStore.OAuthErrorChanged += () => Ui.Run(RefreshOAuthError);
        RefreshOAuthError();

        Loaded += (_, _) => Email.Focus();
    }

    private void RefreshOAuthError()
    {
        var error = AuthStore.LastOAuthError;
        OAuthError.Text = error ?? "";
        OAuthError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Google_Click(object sender, RoutedEventArgs e)
    {
        // Clear any stale message before retrying.
        AuthStore.ClearOAuthError();
        WindowsIntegration.OpenUrl(AuthStore.GoogleSignInUrl);
        Show(NoticeText, "Finish signing in with Google in your browser — Dalrotec picks it up automatically.");
    }

    private void Field_Changed(object sender, RoutedEventArgs e) => UpdateSubmit();

    private void Field_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only when the button is enabled, so the keyboard path is held to the same
        // email and password checks as a click.
        if (e.Key == Key.Enter && Submit.IsEnabled) Submit_Click(sender, e);
    }

    private void UpdateSubmit()
    {
        // Needs a non-blank email and a password of at least 6 characters, so a 5-character
        // password keeps the button disabled; the busy label overrides the mode label.
        Submit.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(Email.Text) && Password.Password.Length >= 6;
        Submit.Content = _busy ? "Please wait…" : _creatingAccount ? "Create account" : "Sign in";
    }

    private void ToggleMode_Click(object sender, RoutedEventArgs e)
    {
        _creatingAccount = !_creatingAccount;
        Title.Text = _creatingAccount ? "Create your account" : "Welcome to Dalrotec";
        PasswordLabel.Text = _creatingAccount ? "Password (at least 6 characters)" : "Password";
        ToggleMode.Content = _creatingAccount ? "Already have an account? Sign in" : "New here? Create an account";
        Hide(ErrorText);
        Hide(NoticeText);
        UpdateSubmit();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        Hide(ErrorText);
        Hide(NoticeText);
        UpdateSubmit();

        try
        {
            var email = Email.Text.Trim();
            var password = Password.Password;

            if (_creatingAccount)
            {
                // When SignUpAsync returns false, nothing is shown and the form stays in create
                // mode.
                if (await AuthStore.SignUpAsync(email, password))
                {
                    // Toggling hides both message blocks, so the confirmation notice has to be
                    // shown after this call, not before it.
                    ToggleMode_Click(sender, e);
                    Show(NoticeText, "Check your inbox and confirm your email, then sign in.");
                }
            }
            else
            {
                // This view changes nothing after a successful sign-in; only a thrown exception
                // becomes visible, through ErrorText.
                await AuthStore.SignInAsync(email, password);
            }
        }
        catch (Exception ex)
        {
            Show(ErrorText, ex.Message);
        }

        // Reached after either success or a caught exception, so the button always comes back
        // enabled.
        _busy = false;
        UpdateSubmit();
    }

    private static void Show(TextBlock block, string text)
    {
        block.Text = text;
        block.Visibility = Visibility.Visible;
    }

    private static void Hide(TextBlock block) => block.Visibility = Visibility.Collapsed;
}
