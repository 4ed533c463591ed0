// A stand-in for Dalrotec's hosted Supabase backend, for the tests and for trying the program on one
// machine. It serves only what the program calls: auth (sign-up, password and refresh-token grants,
// the user, a stand-in Google sign-in), the REST tables profiles and usage_weekly, the edge function
// translate, and the public storage bucket releases. It is not the service: no mail is sent, no
// speech is recognised (translate's text is made from the clip's length, the mode and the language),
// Google is not asked, and it stands in for billing too: every account is unpaid unless a test's own
// in-process call (Grant) gives it a plan, a trial or credits.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalrotec.Stubs;

public sealed class SupabaseStub : IDisposable
{
    /// <summary>The account every stand-in Google sign-in lands in.</summary>
    public const string GoogleEmail = "google.user@gmail.example";

    private sealed class Account(string email, string? password)
    {
        public string Email { get; } = email;
        public string? Password { get; } = password;
        public string Plan { get; set; } = "free";
        public DateTimeOffset? TrialEndsAt { get; set; }
        public int CreditWords { get; set; }

        /// <summary>Words used, by week start (yyyy-MM-dd).</summary>
        public Dictionary<string, int> Usage { get; } = new();

        public bool IsUnlimited => Plan == "pro" || TrialEndsAt > DateTimeOffset.UtcNow;
    }

    private readonly HttpListener _listener = new();
    private readonly string _releases;
    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _accessTokens = new();
    private readonly Dictionary<string, Account> _refreshTokens = new();

    public string Url { get; }

    /// <summary>How long an access token lasts; a test sets 0 to make the next call refresh.</summary>
    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>Port 0 takes a free one.</summary>
    public SupabaseStub(int port, string releasesDir)
    {
        _releases = releasesDir;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        // Windows lets an ordinary user listen on localhost without a URL reservation.
        Url = $"http://{(OperatingSystem.IsWindows() ? "localhost" : "127.0.0.1")}:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        var port = 54321;
        var releases = "releases";
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--releases") releases = args[i + 1];
        }

        using var stub = new SupabaseStub(port, releases);
        Console.WriteLine($"Supabase stand-in on {stub.Url}; releases from {Path.GetFullPath(releases)}");
        Console.WriteLine($"Point Dalrotec at it: DALROTEC_SUPABASE_URL={stub.Url}");
        Console.WriteLine("Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
    }

    /// <summary>The billing stand-in: only a test's own call gives an account a plan, a trial or words.</summary>
    public void Grant(string email, string plan = "free", DateTimeOffset? trialEndsAt = null, int creditWords = 0)
    {
        lock (_lock)
        {
            var account = _accounts[email];
            account.Plan = plan;
            account.TrialEndsAt = trialEndsAt;
            account.CreditWords = creditWords;
        }
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return; // closed
            }

            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                lock (_lock)
                {
                    Handle(context.Request, context.Response, body);
                }
            }
            catch (Exception e)
            {
                Write(context.Response, 500, new { message = e.Message });
            }
        }
    }

    private void Handle(HttpListenerRequest request, HttpListenerResponse response, string body)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        const string releases = "/storage/v1/object/public/releases/";

        if (request.HttpMethod == "GET" && path.StartsWith(releases, StringComparison.Ordinal))
        {
            ServeRelease(response, Path.GetFileName(path[releases.Length..]));
            return;
        }

        // A browser navigation: no API key comes with it.
        if (request.HttpMethod == "GET" && path == "/auth/v1/authorize")
        {
            Authorize(response, query["provider"], query["redirect_to"]);
            return;
        }

        // Any non-empty apikey passes here; the real Supabase gateway rejects a key that isn't the
        // project's.
        if (string.IsNullOrEmpty(request.Headers["apikey"]))
        {
            Write(response, 401, new { message = "No API key found in request" });
            return;
        }

        var input = body.Length > 0 ? JsonDocument.Parse(body).RootElement : default;
        switch (request.HttpMethod, path)
        {
            case ("POST", "/auth/v1/signup"):
                SignUp(response, Text(input, "email"), Text(input, "password"));
                break;
            case ("POST", "/auth/v1/token") when query["grant_type"] == "password":
                PasswordGrant(response, Text(input, "email"), Text(input, "password"));
                break;
            case ("POST", "/auth/v1/token") when query["grant_type"] == "refresh_token":
                RefreshGrant(response, Text(input, "refresh_token"));
                break;
            case ("GET", "/auth/v1/user"):
                if (Bearer(request, response) is { } user) Write(response, 200, User(user));
                break;
            case ("GET", "/rest/v1/profiles"):
                if (Bearer(request, response) is { } profile)
                {
                    Write(response, 200, new[]
                    {
                        new
                        {
                            plan = profile.Plan,
                            trial_ends_at = profile.TrialEndsAt?.ToString("o", CultureInfo.InvariantCulture),
                            credit_words = profile.CreditWords,
                        },
                    });
                }
                break;
            case ("GET", "/rest/v1/usage_weekly"):
                if (Bearer(request, response) is { } usage)
                {
                    // PostgREST's filter form: week_start=eq.2026-12-07
                    var week = (query["week_start"] ?? "").Replace("eq.", "");
                    Write(response, 200, usage.Usage.TryGetValue(week, out var words)
                        ? new object[] { new { words } }
                        : Array.Empty<object>());
                }
                break;
            case ("POST", "/functions/v1/translate"):
                if (Bearer(request, response) is { } account)
                {
                    Translate(response, account, input);
                }
                break;
            default:
                Write(response, 404, new { message = $"No route for {request.HttpMethod} {path}" });
                break;
        }
    }

    private void SignUp(HttpListenerResponse response, string email, string password)
    {
        if (password.Length < 6)
        {
            Write(response, 422, new { code = 422, error_code = "weak_password", msg = "Password should be at least 6 characters." });
            return;
        }

        if (_accounts.ContainsKey(email))
        {
            Write(response, 422, new { code = 422, error_code = "user_already_exists", msg = "User already registered" });
            return;
        }

        var account = _accounts[email] = new Account(email, password);
        // The user without a session: the real service would now wait for the emailed confirmation.
        Write(response, 200, new
        {
            id = Id(account),
            email,
            confirmation_sent_at = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        });
    }

    private void PasswordGrant(HttpListenerResponse response, string email, string password)
    {
        if (!_accounts.TryGetValue(email, out var account) || account.Password is null || account.Password != password)
        {
            Write(response, 400, new { error = "invalid_grant", error_description = "Invalid login credentials" });
            return;
        }

        Write(response, 200, IssueSession(account));
    }

    private void RefreshGrant(HttpListenerResponse response, string refreshToken)
    {
        if (!_refreshTokens.Remove(refreshToken, out var account))
        {
            Write(response, 400, new { error = "invalid_grant", error_description = "Invalid Refresh Token: Refresh Token Not Found" });
            return;
        }

        Write(response, 200, IssueSession(account));
    }

    /// <summary>
    /// Stands in for the Google round trip: straight back to redirect_to, signed in to the one
    /// stand-in Google account, with the tokens in the fragment as Supabase sends them.
    /// </summary>
    private void Authorize(HttpListenerResponse response, string? provider, string? redirectTo)
    {
        if (provider != "google" || string.IsNullOrEmpty(redirectTo))
        {
            Write(response, 400, new { msg = "Unsupported provider: provider is not enabled" });
            return;
        }

        if (!_accounts.TryGetValue(GoogleEmail, out var account))
        {
            account = _accounts[GoogleEmail] = new Account(GoogleEmail, null);
        }

        var session = IssueSession(account);
        response.StatusCode = 302;
        response.RedirectLocation = redirectTo
            + $"#access_token={session.access_token}&expires_in={session.expires_in}"
            + $"&refresh_token={session.refresh_token}&token_type=bearer";
        response.Close();
    }

    private void Translate(HttpListenerResponse response, Account account, JsonElement input)
    {
        var seconds = WavSeconds(Convert.FromBase64String(Text(input, "audio")));
        if (seconds is null)
        {
            Write(response, 400, new { error = new { message = "The audio is not a WAV recording." }, usage = Usage(account) });
            return;
        }

        if (!account.IsUnlimited && account.CreditWords <= 0)
        {
            Write(response, 402, new
            {
                error = new { message = "You're out of words. Get a word pack to keep talking." },
                usage = Usage(account),
            });
            return;
        }

        var length = seconds.Value.ToString("0.0", CultureInfo.InvariantCulture);
        var text = Text(input, "mode") == "enhance"
            ? $"Polished Persian from {length} seconds of speech"
            : $"{Text(input, "target_lang")} translation of {length} seconds of speech";
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        var week = WeekStart();
        account.Usage[week] = account.Usage.GetValueOrDefault(week) + words;
        if (!account.IsUnlimited)
        {
            account.CreditWords = Math.Max(0, account.CreditWords - words);
        }

        Write(response, 200, new { text, usage = Usage(account) });
    }

    private void ServeRelease(HttpListenerResponse response, string file)
    {
        var full = Path.Combine(_releases, file);
        if (file.Length == 0 || !File.Exists(full))
        {
            Write(response, 404, new { statusCode = "404", error = "not_found", message = "Object not found" });
            return;
        }

        var bytes = File.ReadAllBytes(full);
        response.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? "application/json"
            : "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>The bearer's account, or null after a 401 has been sent.</summary>
    private Account? Bearer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        if (_accessTokens.TryGetValue(token, out var entry) && entry.Expires > DateTimeOffset.UtcNow)
        {
            return entry.Account;
        }

        Write(response, 401, new { code = 401, msg = "Invalid JWT: unable to parse or verify signature, token is expired" });
        return null;
    }

    /// <summary>A session as the auth API answers with it; the names are the wire's.</summary>
    private sealed record Issued(string access_token, string token_type, int expires_in, string refresh_token, object user);

    private Issued IssueSession(Account account)
    {
        // Random hex, not the signed JWT real Supabase issues, so no claims such as exp can be
        // read from it.
        var access = NewToken();
        var refresh = NewToken();
        _accessTokens[access] = (account, DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds));
        _refreshTokens[refresh] = account;
        return new Issued(access, "bearer", TokenLifetimeSeconds, refresh, User(account));
    }

    private object Usage(Account account) => new
    {
        plan = account.Plan,
        trial_ends_at = account.TrialEndsAt?.ToString("o", CultureInfo.InvariantCulture),
        words_used = account.Usage.GetValueOrDefault(WeekStart()),
        credit_words = account.CreditWords,
    };

    private static object User(Account account) => new { id = Id(account), email = account.Email };

    private static string Id(Account account) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(account.Email.ToLowerInvariant()))).ToString();

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>Weeks start on Monday, UTC, as the database's date_trunc('week', now()).</summary>
    private static string WeekStart()
    {
        var today = DateTime.UtcNow.Date;
        return today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The clip's length from its header: the data chunk's size over the byte rate.</summary>
    private static double? WavSeconds(byte[] wav)
    {
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            return null;
        }

        int byteRate = 0, dataSize = -1;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, at, 4);
            var size = BitConverter.ToInt32(wav, at + 4);
            if (id == "fmt " && at + 16 <= wav.Length) byteRate = BitConverter.ToInt32(wav, at + 16);
            if (id == "data") dataSize = size;
            at += 8 + size + (size & 1);
        }

        return byteRate > 0 && dataSize >= 0 ? (double)dataSize / byteRate : null;
    }

    private static string Text(JsonElement input, string name) =>
        input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    private static void Write(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }
}
