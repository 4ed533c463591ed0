/*
 * Checks UpdateChecker and Http.DownloadAsync against releases published by writing version.json
 * into the Releases folder that the backend stub serves. Publish writes a windows entry with the
 * given version and optional hash, next to a macos entry that the checker must ignore. CheckAsync
 * compares the published windows version with the one it is given. The download test publishes
 * random bytes with their real SHA-256, then checks the downloaded bytes, the order of progress
 * reports and the hash match.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dalrotec.Core;

namespace Dalrotec.Tests;

public class UpdateTests
{
    /// <summary>
    /// sha256 stays null unless given, so a release published without a hash serialises the key as
    /// null.
    /// </summary>
    private static void Publish(string version, string? sha256 = null) =>
        File.WriteAllText(Path.Combine(Backend.Releases, "version.json"), JsonSerializer.Serialize(new
        {
            windows = new { version, url = Backend.Stub.Url + "/storage/v1/object/public/releases/Dalrotec.exe", notes = "Faster paste.", sha256 },
            macos = new { version = "99.0.0", url = "elsewhere" },
        }));

    [Fact]
    public async Task A_newer_release_is_offered_the_same_one_is_not_and_no_backend_fails()
    {
        Publish("1.3.0");
        // 1.3.0 is newer than 1.2.9, so the result is Available and the same info object is kept
        // in UpdateChecker.Available.
        var newer = await UpdateChecker.CheckAsync("1.2.9");
        Assert.Equal(UpdateChecker.Result.Available, newer.Result);
        Assert.Equal("1.3.0", newer.Info!.Version);
        Assert.Equal("Faster paste.", newer.Info.Notes);
        Assert.Same(newer.Info, UpdateChecker.Available);

        var same = await UpdateChecker.CheckAsync("1.3.0");
        Assert.Equal(UpdateChecker.Result.UpToDate, same.Result);
        Assert.Null(same.Info);

        // With the server unreachable the check reports Failed rather than throwing.
        await Backend.UnreachableAsync(async () =>
            Assert.Equal(UpdateChecker.Result.Failed, (await UpdateChecker.CheckAsync("1.0.0")).Result));
    }

    [Fact]
    public void Versions_compare_part_by_part_without_their_suffix()
    {
        // Parts compare as numbers, so 10 beats 9; 1.2 and 1.2.0 count as equal either way round;
        // a suffix after - is dropped, so 0.3.0-call is not newer than 0.3.0.
        Assert.True(UpdateChecker.IsNewer("1.10", "1.9"));
        Assert.False(UpdateChecker.IsNewer("1.9", "1.10"));
        Assert.False(UpdateChecker.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdateChecker.IsNewer("1.2.0", "1.2"));
        Assert.False(UpdateChecker.IsNewer("0.3.0-call", "0.3.0"));
        Assert.True(UpdateChecker.IsNewer("0.3.1-beta", "0.3.0"));
    }

    [Fact]
    public async Task The_update_download_writes_the_file_reports_progress_up_to_one_and_matches_only_its_published_hash()
    {
        var exe = new byte[300_000];
        // A fixed seed makes the bytes the same on every run.
        new Random(7).NextBytes(exe);
        File.WriteAllBytes(Path.Combine(Backend.Releases, "Dalrotec.exe"), exe);
        // The hash is published as lowercase hex.
        Publish("9.0.0", Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant());
        var info = (await UpdateChecker.CheckAsync("1.0.0")).Info!;
        var target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Dalrotec-update.tmp");
        var progress = new Reports();

        await Http.DownloadAsync(info.Url, target, progress);

        Assert.Equal(exe, File.ReadAllBytes(target));
        // The last report is 1 and the list is already in ascending order, so progress never went
        // backwards.
        Assert.Equal(1, progress.Values[^1]);
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.True(info.Matches(target));
        // A release without a hash matches nothing; flipping one bit of the file then breaks the
        // real match too.
        Assert.False((info with { Sha256 = null }).Matches(target));
        exe[1000] ^= 1;
        File.WriteAllBytes(target, exe);
        Assert.False(info.Matches(target));

        // A file the server does not have makes the download throw HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Http.DownloadAsync(Backend.Stub.Url + "/storage/v1/object/public/releases/missing.exe", target, progress));
    }

    /// <summary>Progress&lt;T&gt; posts its reports later; these are kept as they come.</summary>
    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = new();

        public void Report(double value) => Values.Add(value);
    }
}
