using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotec.Core;

/// <summary>
/// A signed-in account. ExpiresAt is the access token's end in Unix seconds.
/// </summary>
public sealed record Session(string Email, string AccessToken, string RefreshToken, long ExpiresAt);

/// <summary>
/// Sign-in, sign-up, Google sign-in and the session every backend call is made with.
/// </summary>
public static class AuthStore
{
    private const string ConnectionError = "Could not reach the Dalrotec server. Check your connection.";

    /// <summary>
    /// The backend base. DALROTEC_SUPABASE_URL points it elsewhere, such as the stand-in of stubs/.
    /// </summary>
    public static string Url =>
        Environment.GetEnvironmentVariable("DALROTEC_SUPABASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : Supabase.Url;

    /// <summary>
    /// Raised on sign-in, on sign-out, and when the server refuses the refresh token.
    /// </summary>
    public static event Action? SessionChanged;

    public static event Action? OAuthErrorChanged;

    public static Session? Session { get; private set; }

    public static bool IsSignedIn => Session is not null;

    public static string? LastOAuthError { get; private set; }

    public static string GoogleSignInUrl =>
        $"{Url}/auth/v1/authorize?provider=google&redirect_to={Uri.EscapeDataString(Supabase.OAuthCallback)}";

    private static ISecretStore? _store;

    /// <summary>
    /// Only one refresh at a time: the server rotates the refresh token, so a second refresh with
    /// the old one would be refused.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    /// <summary>
    /// Restores the saved session at once, before any network.
    /// </summary>
    public static void Init(ISecretStore store)
    {
        _store = store;
        try
        {
            Session = store.Load() is { } saved ? JsonSerializer.Deserialize<Session>(saved) : null;
        }
        catch
        {
            // An unreadable session only means signing in again.
            Session = null;
        }
    }

    public static async Task SignInAsync(string email, string password)
    {
        var body = await CallAsync("token?grant_type=password", Supabase.AnonKey, new { email, password }).ConfigureAwait(false);
        Adopt(ReadSession(body, email));
    }

    /// <summary>
    /// True when the account was created and waits for its email to be confirmed; false when the
    /// server signed it in at once.
    /// </summary>
    public static async Task<bool> SignUpAsync(string email, string password)
    {
        var body = await CallAsync("signup", Supabase.AnonKey, new { email, password }).ConfigureAwait(false);
        if (Json.NonEmpty(body, "access_token") is null)
        {
            return true;
        }

        Adopt(ReadSession(body, email));
        return false;
    }

    /// <summary>
    /// The dalrotec:// link the browser hands back after Google sign-in: tokens in its fragment,
    /// or an error.
    /// </summary>
    public static async Task<bool> HandleCallbackAsync(string url)
    {
        var uri = new Uri(url);
        var values = System.Web.HttpUtility.ParseQueryString(uri.Query.TrimStart('?'));
        values.Add(System.Web.HttpUtility.ParseQueryString(uri.Fragment.TrimStart('#')));

        if ((values["error_description"] ?? values["error"]) is { Length: > 0 } error)
        {
            SetOAuthError(error);
            return false;
        }

        if (values["access_token"] is not { Length: > 0 } access || values["refresh_token"] is not { Length: > 0 } refresh)
        {
            return false;
        }

        try
        {
            var user = await CallAsync("user", access).ConfigureAwait(false);
            var expiresIn = long.TryParse(values["expires_in"], out var seconds) ? seconds : 3600;
            Adopt(new Session(
                Json.NonEmpty(user, "email") ?? "",
                access,
                refresh,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn));
            ClearOAuthError();
            return true;
        }
        catch (Exception e)
        {
            SetOAuthError(e.Message);
            return false;
        }
    }

    public static void ClearOAuthError() => SetOAuthError(null);

    /// <summary>
    /// The access token, refreshed once it has expired (a minute early, so it doesn't run out in
    /// flight). Throws when signed out.
    /// </summary>
    public static async Task<string> ValidAccessTokenAsync()
    {
        await RefreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var session = Session ?? throw new InvalidOperationException("Sign in to use Dalrotec.");
            if (session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60)
            {
                return session.AccessToken;
            }

            JsonElement body;
            try
            {
                body = await CallAsync(
                    "token?grant_type=refresh_token",
                    Supabase.AnonKey,
                    new { refresh_token = session.RefreshToken }
                ).ConfigureAwait(false);
            }
            catch (RefusedException refused) when (refused.Status < 500)
            {
                SignOut();
                throw new InvalidOperationException("Your session has ended. Sign in again.");
            }

            var refreshed = ReadSession(body, session.Email);
            Adopt(refreshed, raise: false);
            return refreshed.AccessToken;
        }
        finally
        {
            RefreshLock.Release();
        }
    }

    public static void SignOut()
    {
        _store?.Clear();
        Session = null;
        PlanStore.Clear();
        SessionChanged?.Invoke();
    }

    private static void Adopt(Session session, bool raise = true)
    {
        Session = session;
        _store?.Save(JsonSerializer.Serialize(session));
        if (raise)
        {
            SessionChanged?.Invoke();
        }
    }

    private static void SetOAuthError(string? error)
    {
        LastOAuthError = error;
        OAuthErrorChanged?.Invoke();
    }

    private static Session ReadSession(JsonElement body, string email)
    {
        var access = Json.NonEmpty(body, "access_token");
        var refresh = Json.NonEmpty(body, "refresh_token");
        if (access is null || refresh is null)
        {
            throw new InvalidOperationException("The Dalrotec server sent no session.");
        }

        var expiresIn = Json.IsNull(body, "expires_in") ? 3600 : Json.Int(body, "expires_in");
        var user = Json.Object(body, "user");
        return new Session(
            (user is { } u ? Json.NonEmpty(u, "email") : null) ?? email,
            access,
            refresh,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn);
    }

    /// <summary>
    /// An auth API call: a GET without a payload, a POST with one.
    /// </summary>
    private static async Task<JsonElement> CallAsync(string path, string token, object? payload = null)
    {
        Http.Response response;
        try
        {
            response = await Http.RequestAsync(
                Url + "/auth/v1/" + path,
                payload is null ? HttpMethod.Get : HttpMethod.Post,
                Http.SupabaseHeaders(token),
                payload is null ? null : JsonSerializer.Serialize(payload)
            ).ConfigureAwait(false);
        }
        catch
        {
            throw new InvalidOperationException(ConnectionError);
        }

        return Answer(response);
    }

    /// <summary>
    /// The body of a 2xx answer; otherwise the server's own message, in any of the shapes Supabase
    /// answers with.
    /// </summary>
    private static JsonElement Answer(Http.Response response)
    {
        var parsed = Json.TryParse(response.Body);
        if (response.Status is >= 200 and < 300 && parsed is { } body)
        {
            return body;
        }

        var message = parsed is { } error
            ? Json.NonEmpty(error, "error_description")
                ?? Json.NonEmpty(error, "msg")
                ?? Json.NonEmpty(error, "message")
                ?? Json.NonEmpty(error, "error")
            : null;
        throw new RefusedException(
            response.Status,
            message ?? $"The Dalrotec server refused the request (HTTP {response.Status})");
    }

    /// <summary>
    /// The server answered, and said no. Unlike a lost connection or a server fault, a 4xx answer
    /// to a refresh ends the session.
    /// </summary>
    private sealed class RefusedException : Exception
    {
        public RefusedException(int status, string message)
            : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }
}
