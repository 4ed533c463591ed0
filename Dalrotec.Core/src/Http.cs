using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotec.Core;

/// <summary>
/// The one HTTP client every backend call and the update download go through.
/// </summary>
public static class Http
{
    /// <summary>
    /// Whatever the status: callers read error bodies themselves.
    /// </summary>
    public sealed record Response(int Status, string Body);

    /// <summary>Set once at start-up; sent with every request.</summary>
    public static string UserAgent { get; set; } = "Dalrotec";

    /// <summary>
    /// Each request brings its own time limit, so the client's own is switched off.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The caller's cancel throws OperationCanceledException; running out of time throws
    /// TimeoutException, so the two are never confused.
    /// </summary>
    public static async Task<Response> RequestAsync(
        string url,
        HttpMethod? method = null,
        IReadOnlyDictionary<string, string>? headers = null,
        string? body = null,
        int timeoutMs = 30_000,
        CancellationToken cancellation = default
    )
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(timeoutMs);

        using var request = Request(method ?? HttpMethod.Get, url);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        try
        {
            using var response = await Client.SendAsync(request, limit.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
            return new Response((int)response.StatusCode, text);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException($"No answer from {url} within {timeoutMs} ms.");
        }
    }

    /// <summary>The headers every Supabase API takes.</summary>
    public static IReadOnlyDictionary<string, string> SupabaseHeaders(string token) =>
        new Dictionary<string, string>
        {
            ["apikey"] = Supabase.AnonKey,
            ["Authorization"] = "Bearer " + token,
        };

    /// <summary>
    /// Writes the file at path and reports progress as a 0–1 fraction; a failed status throws.
    /// </summary>
    public static async Task DownloadAsync(string url, string path, IProgress<double>? progress)
    {
        using var request = Request(HttpMethod.Get, url);
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var target = File.Create(path);
        var buffer = new byte[81_920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            done += read;
            if (total > 0)
            {
                progress?.Report((double)done / total.Value);
            }
        }

        // Without a length there was nothing to count against; the file is complete all the same.
        if (total is not > 0)
        {
            progress?.Report(1);
        }
    }

    private static HttpRequestMessage Request(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        return request;
    }
}
