/*
 * Sends one recorded WAV file to the translate function and returns the resulting text. The audio
 * is read fully, base64-encoded into JSON with the target language and the mode string, and posted
 * with a fresh access token and a 60-second timeout. Any usage object in the reply goes to
 * PlanStore.Apply, whether or not the call succeeded. Problems the user should see come out as
 * TranslationException, while cancellation passes through as OperationCanceledException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace Dalrotec.Core;

/// <summary>
/// Thrown for any failure the user should see.
/// </summary>
public sealed class TranslationException : Exception
{
    public TranslationException(string message)
        : base(message)
    {
    }
}

public static class Translator
{
    /// <summary>
    /// One round trip.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> TranslateAsync(
        string wavPath,
        OutputMode mode,
        string language,
        CancellationToken cancellation
    )
    {
        var audio = await File.ReadAllBytesAsync(wavPath, cancellation).ConfigureAwait(false);

        var token = await AuthStore.ValidAccessTokenAsync().ConfigureAwait(false);

        var payload = System.Text.Json.JsonSerializer.Serialize(
            new { audio = Convert.ToBase64String(audio), target_lang = language, mode = mode.Value() }
        );

        Http.Response response;
        try
        {
            response = await Http.RequestAsync(
                AuthStore.Url + "/functions/v1/translate",
                HttpMethod.Post,
                Http.SupabaseHeaders(token),
                payload,
                timeoutMs: 60_000,
                cancellation
            ).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            throw new TranslationException("Could not reach the Dalrotec server. Check your connection.");
        }

        // This catches a cancellation that arrives after the response but before it is processed,
        // so the result is dropped.
        cancellation.ThrowIfCancellationRequested();

        var parsed = Json.TryParse(response.Body)
            ?? throw new TranslationException("Unparseable response from the Dalrotec server");

        // Usage is applied before the text or error is checked, so the quota display also updates
        // on a failed translation.
        if (Json.Object(parsed, "usage") is { } usage)
        {
            PlanStore.Apply(usage);
        }

        // Any non-null "text" counts as success; an empty string returns "".
        if (!Json.IsNull(parsed, "text"))
        {
            return (Json.String(parsed, "text") ?? "").Trim();
        }

        var errorMessage =
            Json.Object(parsed, "error") is { } error ? Json.NonEmpty(error, "message") : null;

        // The message is chosen in this order: error.message, then top-level msg, then message,
        // and last a fallback with the HTTP status, for example "Translation failed (HTTP 500)".
        throw new TranslationException(
            errorMessage
                ?? Json.NonEmpty(parsed, "msg")
                ?? Json.NonEmpty(parsed, "message")
                ?? $"Translation failed (HTTP {response.Status})"
        );
    }
}
