using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotec.Core;

/// <summary>
/// One finished dictation. At is when it was made, in Unix milliseconds; Mode is
/// OutputMode.Value().
/// </summary>
public sealed record Transcription(string Text, long At, double DurationSeconds, string Mode)
{
    [JsonIgnore]
    public DateOnly LocalDate => DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(At).LocalDateTime);

    [JsonIgnore]
    public int Words => Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}

/// <summary>
/// Every finished dictation, kept in history.json in the data folder, on this PC only.
/// </summary>
public static class HistoryStore
{
    /// <summary>Raised after Add and Clear.</summary>
    public static event Action? Changed;

    private static readonly object Lock = new();
    private static List<Transcription> _items = new();
    private static string _file = "";

    /// <summary>Newest first.</summary>
    public static IReadOnlyList<Transcription> Items => _items;

    public static int TotalWords => _items.Sum(t => t.Words);

    /// <summary>0 until anything has been recorded.</summary>
    public static int WordsPerMinute
    {
        get
        {
            var minutes = _items.Sum(t => t.DurationSeconds) / 60;
            return minutes > 0 ? (int)Math.Round(TotalWords / minutes) : 0;
        }
    }

    /// <summary>Distinct local days with at least one dictation.</summary>
    public static int DaysUsed => _items.Select(t => t.LocalDate).Distinct().Count();

    public static void Init(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "history.json");

        try
        {
            _items = File.Exists(_file)
                ? JsonSerializer.Deserialize<List<Transcription>>(File.ReadAllText(_file)) ?? new()
                : new();
        }
        catch
        {
            // A corrupt history file starts an empty history rather than stopping the app.
            _items = new();
        }
    }

    public static void Add(string text, double durationSeconds, string mode)
    {
        lock (Lock)
        {
            // A new list each time, so a view enumerating the old one is never disturbed.
            var item = new Transcription(text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), durationSeconds, mode);
            _items = _items.Prepend(item).ToList();
            Save();
        }

        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (Lock)
        {
            _items = new();
            Save();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Written to a temp file and swapped in, as settings.json is. Callers hold Lock.
    /// </summary>
    private static void Save()
    {
        if (string.IsNullOrEmpty(_file))
        {
            return;
        }

        try
        {
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items));
            File.Move(tmp, _file, overwrite: true);
        }
        catch
        {
            // History is a convenience; a failed write never stops a dictation.
        }
    }
}
