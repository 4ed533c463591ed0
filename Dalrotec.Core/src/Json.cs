using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotec.Core;

/// <summary>
/// Lenient readers for the backend's JSON, and the options settings.json is written with.
/// </summary>
public static class Json
{
    /// <summary>
    /// Named literals are allowed because PillX and PillY hold NaN until the pill is dragged.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = true,
    };

    /// <summary>
    /// Returns null for text that is not JSON.
    /// </summary>
    public static JsonElement? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The string value when it is not empty, else null.
    /// </summary>
    public static string? NonEmpty(JsonElement element, string name) =>
        String(element, name) is { Length: > 0 } value ? value : null;

    public static string? String(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// 0 when the property is missing, null or not a whole number.
    /// </summary>
    public static int Int(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
            ? number
            : 0;

    /// <summary>
    /// True when the property is missing or JSON null.
    /// </summary>
    public static bool IsNull(JsonElement element, string name) =>
        Property(element, name) is not { } value || value.ValueKind == JsonValueKind.Null;

    public static JsonElement? Object(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Object } value ? value : null;

    /// <summary>
    /// Any element may be passed; only an object has properties.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;
}
