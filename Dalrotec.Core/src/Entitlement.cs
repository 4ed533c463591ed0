/*
 * Holds the signed-in user's plan, trial end and word quota, and works out from them whether use
 * is unlimited, how many trial days are left and what title to show. PlanStore keeps the current
 * PlanInfo in a static property and raises Changed whenever it is replaced or cleared. It is
 * filled in two ways: RefreshAsync reads the profiles and usage_weekly REST tables with a valid
 * access token, and Apply takes a usage object handed in by other code. Dates are stored as Unix
 * milliseconds in UTC. A failed refresh keeps the previous Info.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace Dalrotec.Core;

/// <summary>
/// Plan, trial and quota for the signed-in user.
/// </summary>
public sealed record PlanInfo(
    string Plan,
    long? TrialEndsAt,
    int WordsUsed,
    int? CreditWords
)
{
    public bool IsPro => Plan == "pro";
    /// <summary>
    /// Only a non-pro plan with an end time later than now counts as a trial. This is worked out on
    /// every read, so it can turn false without a new PlanInfo being stored.
    /// </summary>
    public bool IsTrialActive =>
        !IsPro && TrialEndsAt is { } trialEnds && trialEnds > System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public bool IsUnlimited => IsPro || IsTrialActive;

    public int TrialDaysLeft
    {
        get
        {
            if (TrialEndsAt is not { } trialEnds)
            {
                return 0;
            }

            var msLeft = trialEnds - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Partial days round up: 1.5 days (129,600,000 ms) left gives 2. A trial end in the
            // past gives a negative count, which is clamped to 0.
            return System.Math.Max(0, (int)System.Math.Ceiling(msLeft / 86_400_000.0));
        }
    }

    public string Title
    {
        get
        {
            if (IsPro)
            {
                return "Pro";
            }

            if (IsTrialActive)
            {
                var left = TrialDaysLeft;
                return $"Free trial — {left} {(left == 1 ? "day" : "days")} left";
            }

            // This is reached only when use is not unlimited. A null credit count is treated as 0,
            // which gives "Out of words".
            return (CreditWords ?? 0) > 0 ? "Word pack" : "Out of words";
        }
    }
}

public static class PlanStore
{
    /// <summary>
    /// Raised by Clear, by a successful RefreshAsync and by Apply. After the awaits with
    /// ConfigureAwait(false) it may fire on a thread-pool thread.
    /// </summary>
    public static event System.Action? Changed;

    public static PlanInfo? Info { get; private set; }

    public static void Clear()
    {
        Info = null;
        Changed?.Invoke();
    }

    public static async System.Threading.Tasks.Task RefreshAsync()
    {
        if (!AuthStore.IsSignedIn)
        {
            Clear();
            return;
        }

        try
        {
            var token = await AuthStore.ValidAccessTokenAsync().ConfigureAwait(false);

            var profiles = await GetAsync(
                $"profiles?select=plan,trial_ends_at,credit_words",
                token
            ).ConfigureAwait(false);
            // If no profile row comes back, the method returns without touching Info or raising
            // Changed, so whatever was shown last stays.
            if (profiles.Count == 0)
            {
                return;
            }

            var profile = profiles[0];
            var plan = Json.NonEmpty(profile, "plan") ?? "free";
            var trialEndsAt = ParseDate(Json.NonEmpty(profile, "trial_ends_at"));

            // This uses the same rule as IsTrialActive. It is worked out here only to decide
            // whether credit_words is kept.
            var trialLeft = plan != "pro"
                && trialEndsAt is { } trialEnds
                && trialEnds > System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var unlimited = plan == "pro" || trialLeft;

            var wordsUsed = 0;
            var weekly = await GetAsync(
                $"usage_weekly?select=words&week_start=eq.{WeekStart()}",
                token
            ).ConfigureAwait(false);
            if (weekly.Count > 0)
            {
                // If there is no row for the current week, the count stays at 0.
                wordsUsed = Json.Int(weekly[0], "words");
            }

            Info = new PlanInfo(
                plan,
                trialEndsAt,
                wordsUsed,
                unlimited ? null : Json.Int(profile, "credit_words")
            );
            Changed?.Invoke();
        }
        catch
        {
            // Entitlement display must never block the hotkey or show a
            // spurious error. Keep whatever was shown last.
        }
    }

    /// <summary>
    /// Unlike RefreshAsync, this keeps credit_words exactly as the server sent it: an explicit null
    /// stays null whatever the plan, and words_used is taken directly from the object.
    /// </summary>
    public static void Apply(JsonElement usage)
    {
        var plan = Json.NonEmpty(usage, "plan") ?? "free";
        var trialEndsAt = ParseDate(Json.NonEmpty(usage, "trial_ends_at"));
        var wordsUsed = Json.Int(usage, "words_used");
        var creditWords = Json.IsNull(usage, "credit_words")
            ? (int?)null
            : Json.Int(usage, "credit_words");

        Info = new PlanInfo(plan, trialEndsAt, wordsUsed, creditWords);
        Changed?.Invoke();
    }

    private static async System.Threading.Tasks.Task<System.Collections.Generic.List<JsonElement>> GetAsync(
        string path,
        string token
    )
    {
        var response = await Http.RequestAsync(
            AuthStore.Url + "/rest/v1/" + path,
            headers: Http.SupabaseHeaders(token)
        ).ConfigureAwait(false);

        var parsed = Json.TryParse(response.Body);
        // A body that is not a JSON array, such as an error object or unparseable text, gives an
        // empty list, which callers treat as "no row". Array elements that are not objects are
        // dropped.
        if (parsed is not { ValueKind: JsonValueKind.Array } array)
        {
            return new System.Collections.Generic.List<JsonElement>();
        }

        return array.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .ToList();
    }

    /// <summary>
    /// The database builds weeks with date_trunc('week', now()) — Monday
    /// 00:00 UTC — rather than any user timezone, so this must be UTC too
    /// or a client near a Sunday-night boundary asks for the wrong row.
    /// </summary>
    private static string WeekStart()
    {
        var now = System.DateTime.UtcNow;
        // DayOfWeek counts Sunday as 0, so Sunday gives (0+6)%7 = 6 days back to Monday, and
        // Monday gives 0.
        var daysSinceMonday = ((int)now.DayOfWeek + 6) % 7;
        return now.Date.AddDays(-daysSinceMonday).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static long? ParseDate(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // AssumeUniversal reads a timestamp without an offset as UTC. Text that cannot be parsed
        // gives null, which means no trial.
        return System.DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var date
        )
            ? date.ToUnixTimeMilliseconds()
            : null;
    }
}
