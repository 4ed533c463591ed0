/*
 * Exercises the static AuthStore against the Backend stub: sign-up, sign-in, server refusals, the
 * Google redirect and its callback, restoring a saved session, refreshing its token and signing
 * out. Each test sets its own starting state with AuthStore.Init, either directly or through
 * Backend.SignedInAsync. The MemoryStore given to Init holds the saved session, so a test can seed
 * it, read it or check that it was cleared. Handlers hooked to SessionChanged or OAuthErrorChanged
 * are removed in finally blocks, because the static store would otherwise keep them, and their
 * counts, into later tests.
 */
using System.Net;
using System.Text.Json;
using Dalrotec.Core;
using Dalrotec.Stubs;

namespace Dalrotec.Tests;

public class AuthTests
{
    [Fact]
    public async Task Sign_up_waits_for_confirmation_then_sign_in_opens_a_session()
    {
        var store = new MemoryStore();
        // The store is kept in a local so the saved session can be checked at the end, and Init
        // points the static AuthStore at it before any call.
        AuthStore.Init(store);
        var email = Backend.NewEmail();
        var changes = 0;
        Action counted = () => changes++;
        // The lambda is held in a variable so the same delegate can be removed in finally; writing
        // a new lambda there would not unsubscribe this one.
        AuthStore.SessionChanged += counted;
        try
        {
            // Sign-up returns true yet opens no session, so the account waits for confirmation and
            // only the sign-in that follows opens one.
            Assert.True(await AuthStore.SignUpAsync(email, Backend.Password));
            Assert.False(AuthStore.IsSignedIn);

            await AuthStore.SignInAsync(email, Backend.Password);
        }
        finally
        {
            AuthStore.SessionChanged -= counted;
        }

        Assert.True(AuthStore.IsSignedIn);
        Assert.Equal(email, AuthStore.Session!.Email);
        // A count of 1 across both calls means sign-up raised no change and sign-in raised exactly
        // one.
        Assert.Equal(1, changes);
        // The session also reaches the store passed to Init, which is what a later Init would
        // load.
        Assert.NotNull(store.Value);
    }

    [Fact]
    public async Task Refusals_carry_the_servers_own_message()
    {
        var email = await Backend.SignedInAsync();
        // Signing out leaves a registered account with no session, so every refusal below starts
        // signed out.
        AuthStore.SignOut();

        // ThrowsAnyAsync accepts any exception type; only the message matters, and it must be the
        // server's text passed on unchanged.
        var wrong = await Assert.ThrowsAnyAsync<Exception>(() => AuthStore.SignInAsync(email, "not-the-password"));
        Assert.Equal("Invalid login credentials", wrong.Message);
        var taken = await Assert.ThrowsAnyAsync<Exception>(() => AuthStore.SignUpAsync(email, Backend.Password));
        Assert.Equal("User already registered", taken.Message);
        // A fresh address keeps the password-length rule apart from the already-registered refusal
        // above.
        var weak = await Assert.ThrowsAnyAsync<Exception>(() => AuthStore.SignUpAsync(Backend.NewEmail(), "12345"));
        Assert.Equal("Password should be at least 6 characters.", weak.Message);
        // UnreachableAsync points the server setting at a port nothing listens on and restores it
        // afterwards, so the failure must be turned into this fixed connection message.
        await Backend.UnreachableAsync(async () =>
        {
            var offline = await Assert.ThrowsAnyAsync<Exception>(() => AuthStore.SignInAsync(email, Backend.Password));
            Assert.Equal("Could not reach the Dalrotec server. Check your connection.", offline.Message);
        });
        // None of the failed attempts may leave a session behind.
        Assert.False(AuthStore.IsSignedIn);
    }

    [Fact]
    public async Task A_Google_callback_with_tokens_signs_in()
    {
        AuthStore.Init(new MemoryStore());
        // Redirects are turned off so the 302 from the sign-in URL is read rather than followed,
        // exposing the landing URL with its fragment.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        var answer = await browser.GetAsync(AuthStore.GoogleSignInUrl);
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        var landing = answer.Headers.Location!.ToString();
        Assert.StartsWith(Supabase.OAuthCallback + "#", landing);

        // The callback page hands its fragment on to the app as a dalrotec:// link.
        Assert.True(await AuthStore.HandleCallbackAsync("dalrotec://auth/callback#" + landing.Split('#')[1]));

        Assert.True(AuthStore.IsSignedIn);
        Assert.Equal(SupabaseStub.GoogleEmail, AuthStore.Session!.Email);
        // A successful callback leaves no OAuth error set.
        Assert.Null(AuthStore.LastOAuthError);
    }

    [Fact]
    public async Task A_Google_callback_with_an_error_is_shown_and_can_be_cleared()
    {
        AuthStore.Init(new MemoryStore());
        var raised = 0;
        Action counted = () => raised++;
        AuthStore.OAuthErrorChanged += counted;
        try
        {
            // An error in the query string makes HandleCallbackAsync return false and keep the
            // decoded description, with each + read as a space.
            Assert.False(await AuthStore.HandleCallbackAsync(
                "dalrotec://auth/callback?error=access_denied&error_description=The+user+denied+access"));
            Assert.Equal("The user denied access", AuthStore.LastOAuthError);
            Assert.False(AuthStore.IsSignedIn);

            AuthStore.ClearOAuthError();
            Assert.Null(AuthStore.LastOAuthError);
        }
        finally
        {
            AuthStore.OAuthErrorChanged -= counted;
        }

        // Two events were raised: one when the error was set and one when ClearOAuthError removed
        // it.
        Assert.Equal(2, raised);
    }

    [Fact]
    public async Task A_saved_session_is_restored_and_its_expired_token_refreshed()
    {
        var store = new MemoryStore();
        // A lifetime of 0 makes the issued token already expired; finally puts back 3600 so later
        // tests get live tokens.
        Backend.Stub.TokenLifetimeSeconds = 0;
        string email;
        try
        {
            email = await Backend.SignedInAsync(store);
        }
        finally
        {
            Backend.Stub.TokenLifetimeSeconds = 3600;
        }

        // The expired session is kept so its tokens can be compared with the refreshed ones.
        var expired = AuthStore.Session!;
        // Init on the same store reloads the saved session as a new launch would, so it reports
        // signed in even though the token has expired.
        AuthStore.Init(store);
        Assert.True(AuthStore.IsSignedIn);
        Assert.Equal(email, AuthStore.Session!.Email);

        // ValidAccessTokenAsync finds the token expired and refreshes it, so the token it returns
        // differs from the saved one.
        var token = await AuthStore.ValidAccessTokenAsync();
        Assert.NotEqual(expired.AccessToken, token);
        // The stand-in refuses anything but a live token.
        await PlanStore.RefreshAsync();
        Assert.Equal("free", PlanStore.Info!.Plan);

        // The rotated session is what the next launch finds.
        AuthStore.Init(store);
        // The refresh token rotated too, and the reloaded session returns the same access token
        // because it is still live.
        Assert.NotEqual(expired.RefreshToken, AuthStore.Session!.RefreshToken);
        Assert.Equal(token, await AuthStore.ValidAccessTokenAsync());
    }

    [Fact]
    public async Task A_refused_refresh_signs_out_but_a_lost_connection_does_not()
    {
        var email = await Backend.SignedInAsync();
        // The current session is copied with ExpiresAt set to 0, so the first token request must
        // refresh.
        var store = new MemoryStore
        {
            Value = JsonSerializer.Serialize(AuthStore.Session! with { ExpiresAt = 0 }),
        };
        AuthStore.Init(store);

        await Backend.UnreachableAsync(async () =>
        {
            // While the server cannot be reached the refresh fails with the connection message,
            // yet the session is kept because the server never refused it.
            var offline = await Assert.ThrowsAnyAsync<Exception>(AuthStore.ValidAccessTokenAsync);
            Assert.Equal("Could not reach the Dalrotec server. Check your connection.", offline.Message);
        });
        Assert.True(AuthStore.IsSignedIn);

        // A refresh token the server does not know, with expiry 0, forces a refresh that the
        // server refuses.
        store.Value = JsonSerializer.Serialize(new Session(email, "gone", "unknown-refresh-token", 0));
        AuthStore.Init(store);
        var changes = 0;
        Action counted = () => changes++;
        AuthStore.SessionChanged += counted;
        try
        {
            await Assert.ThrowsAnyAsync<Exception>(AuthStore.ValidAccessTokenAsync);
        }
        finally
        {
            AuthStore.SessionChanged -= counted;
        }

        Assert.False(AuthStore.IsSignedIn);
        // A refused refresh clears both the session in memory and the saved copy, and raises
        // SessionChanged once.
        Assert.Null(store.Value);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Sign_out_forgets_the_session_and_the_plan()
    {
        var store = new MemoryStore();
        await Backend.SignedInAsync(store);
        // The plan is loaded first so the test can show that sign-out drops it.
        await PlanStore.RefreshAsync();
        Assert.NotNull(PlanStore.Info);

        AuthStore.SignOut();

        Assert.False(AuthStore.IsSignedIn);
        Assert.Null(store.Value);
        Assert.Null(PlanStore.Info);
        // With no session, asking for a token throws.
        await Assert.ThrowsAnyAsync<Exception>(AuthStore.ValidAccessTokenAsync);
        // Reloading the cleared store finds nothing, so the next launch stays signed out.
        AuthStore.Init(store);
        Assert.False(AuthStore.IsSignedIn);
    }
}
