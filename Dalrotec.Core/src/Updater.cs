/*
 * Looks for a newer Windows release by fetching version.json from public storage and reading its
 * "windows" entry. When that entry has a version and url and IsNewer says the version is ahead of
 * the running one, the entry is stored in Available and AvailableChanged fires. A missing or
 * incomplete entry is reported as UpToDate, and any exception as Failed. UpdateInfo.Matches
 * compares a downloaded file's SHA-256 with the published hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dalrotec.Core;

public sealed record UpdateInfo(string Version, string Url, string? Notes, string? Sha256)
{
    /// <summary>
    /// True only when the file's SHA-256 is the one version.json publishes (hex, any case), so a
    /// file swapped or damaged on its way from Url is never installed. An entry without one
    /// matches no file.
    /// </summary>
    public bool Matches(string path)
    {
        if (Sha256 is null)
        {
            return false;
        }
        using var stream = File.OpenRead(path);
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept a
        // lowercase published hash.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

public static class UpdateChecker
{
    private static string VersionUrl => AuthStore.Url + "/storage/v1/object/public/releases/version.json";

    public enum Result
    {
        Available,
        UpToDate,
        Failed,
    }

    public sealed record Outcome(Result Result, UpdateInfo? Info);

    /// <summary>The key this platform reads out of version.json.</summary>
    public const string PlatformKey = "windows";

    public static event Action? AvailableChanged;

    public static UpdateInfo? Available { get; private set; }

    public static async Task<Outcome> CheckAsync(string currentVersion)
    {
        try
        {
            // The timestamp query makes every request URL unique, so a cached copy of an older
            // version.json is not reused.
            var response = await Http.RequestAsync(
                $"{VersionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
            ).ConfigureAwait(false);

            var root = Json.TryParse(response.Body);
            var entry = root is null ? null : Json.Object(root.Value, PlatformKey);
            if (entry is null)
            {
                // Unparseable JSON or a missing platform entry is reported as UpToDate, not
                // Failed.
                return new Outcome(Result.UpToDate, null);
            }

            var version = Json.NonEmpty(entry.Value, "version");
            var url = Json.NonEmpty(entry.Value, "url");
            if (version is null || url is null)
            {
                return new Outcome(Result.UpToDate, null);
            }

            var notes = Json.NonEmpty(entry.Value, "notes");
            var sha256 = Json.NonEmpty(entry.Value, "sha256");

            // The check time is recorded only when a complete entry was read; early returns and
            // exceptions leave it unchanged.
            Settings.LastUpdateCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            if (IsNewer(version, currentVersion))
            {
                var info = new UpdateInfo(version, url, notes, sha256);
                // Available is set only here and is never cleared by a later up-to-date result.
                Available = info;
                AvailableChanged?.Invoke();
                return new Outcome(Result.Available, info);
            }

            return new Outcome(Result.UpToDate, null);
        }
        catch
        {
            return new Outcome(Result.Failed, null);
        }
    }

    /// <remarks>
    /// Dotted numeric compare. Any pre-release suffix ("0.3.0-call") is
    /// ignored.
    /// </remarks>
    public static bool IsNewer(string latest, string current)
    {
        var a = Parse(latest);
        var b = Parse(current);
        // Missing parts count as 0, so "1.2" against "1.2.0" is equal and returns false, while
        // "1.10" against "1.9" compares 10 with 9 and returns true.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x > y;
            }
        }

        return false;
    }

    /// <summary>
    /// Everything from the first '-' on is dropped, and each dotted part keeps only its digits:
    /// "0.3.0-call" gives [0,3,0] and "v2" gives [2]. A part with no digits, or one too large for
    /// an int, becomes 0.
    /// </summary>
    internal static int[] Parse(string v) =>
        v.Split('-')[0].Split('.').Select(p =>
            int.TryParse(new string(p.Where(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}
