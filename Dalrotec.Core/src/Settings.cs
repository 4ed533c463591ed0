/*
 * Keeps the user's preferences in a private Model, serialized as settings.json in the folder
 * passed to Init. Init loads and checks the file; before it runs, setters change only memory
 * because Save has no path. Every setter goes through Set, which assigns the value and rewrites
 * the whole file under a lock, then raises Changed with the property name. Getters read the model
 * without taking the lock. Shortcut describes a key plus modifier flags, with defaults for the two
 * output modes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dalrotec.Core;

public sealed class Shortcut
{
    /// <summary>VK_SPACE.</summary>
    public const int VkSpace = 0x20;

    public int Key { get; set; }
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Win { get; set; }

    /// <summary>Human label.</summary>
    public string Display { get; set; } = "";

    public static Shortcut DefaultTranslate() =>
        new() { Key = VkSpace, Ctrl = true, Display = "Ctrl + Space" };

    public static Shortcut DefaultEnhance() =>
        new()
        {
            Key = VkSpace,
            Ctrl = true,
            Shift = true,
            Display = "Ctrl + Shift + Space",
        };

    /// <summary>
    /// Display is ignored, so two shortcuts with different labels but the same key and modifiers
    /// count as the same.
    /// </summary>
    public bool SameAs(Shortcut other) =>
        Key == other.Key
        && Ctrl == other.Ctrl
        && Shift == other.Shift
        && Alt == other.Alt
        && Win == other.Win;
}

public static class Settings
{
    private sealed class Model
    {
        public string TargetLanguage { get; set; } = "English";
        public bool PillEnabled { get; set; } = true;

        /// <summary>"light" | "dark" | "system".</summary>
        public string Appearance { get; set; } = "system";

        public bool SoundsEnabled { get; set; } = true;
        public bool LaunchAtLogin { get; set; } = true;
        public bool AutoPaste { get; set; } = true;
        public string Microphone { get; set; } = "";
        public Shortcut TranslateShortcut { get; set; } = Shortcut.DefaultTranslate();
        public Shortcut EnhanceShortcut { get; set; } = Shortcut.DefaultEnhance();

        /// <summary>NaN until the user drags the pill; NaN means "use the
        /// default bottom-centre placement."</summary>
        public double PillX { get; set; } = double.NaN;

        public double PillY { get; set; } = double.NaN;
        public long LastUpdateCheck { get; set; }
        public bool FirstRunDone { get; set; }
    }

    /// <summary>
    /// TargetLanguage only accepts these exact strings. Both Init and the setter replace any other
    /// value with "English".
    /// </summary>
    public static readonly string[] Languages =
    {
        "English",
        "German",
        "Italian",
        "French",
        "Chinese (Simplified)",
        "Arabic",
        "Turkish",
        "Armenian (Eastern)",
    };

    public static event Action<string>? Changed;

    /// <summary>
    /// The lock serializes assignment and file writes only; reads of the model are not guarded.
    /// </summary>
    private static readonly object Lock = new();
    private static Model _model = new();
    private static string _file = "";

    public static void Init(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "settings.json");

        try
        {
            if (File.Exists(_file))
            {
                // Properties missing from the file keep the Model's initializer defaults. A file
                // that holds only the literal null deserializes to null, and the defaults are
                // kept.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<Model>(
                    File.ReadAllText(_file),
                    Json.Options
                );
                if (loaded is not null)
                {
                    _model = loaded;
                }
            }
        }
        catch
        {
            // A corrupt settings file is not worth crashing the app over.
            _model = new Model();
        }

        // Validate what we loaded. A hand-edited or stale file must not be
        // able to put us in a state the UI cannot represent.
        if (!Languages.Contains(_model.TargetLanguage))
        {
            _model.TargetLanguage = "English";
        }

        // An explicit null for a shortcut in the JSON overrides the property initializer, so the
        // default is put back here.
        _model.TranslateShortcut ??= Shortcut.DefaultTranslate();
        _model.EnhanceShortcut ??= Shortcut.DefaultEnhance();
    }

    private static void Save()
    {
        // Before Init has run there is no path, so changes stay in memory only.
        if (string.IsNullOrEmpty(_file))
        {
            return;
        }

        try
        {
            // The JSON is written to a temporary file first and then moved over the real one, so a
            // write that fails partway leaves the previous settings.json as it was.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_model, Json.Options));
            File.Move(tmp, _file, overwrite: true);
        }
        catch
        {
            // Settings are a convenience; they never justify crashing.
        }
    }

    private static void Set<T>(string name, T value, Action<Model, T> assign)
    {
        lock (Lock)
        {
            assign(_model, value);
            Save();
        }

        // Raised after the lock is released, on the caller's thread. It fires on every set, even
        // when the value did not change.
        Changed?.Invoke(name);
    }

    public static string TargetLanguage
    {
        get => _model.TargetLanguage;
        // An unknown language is stored as "English", and Changed still fires with this property
        // name.
        set => Set(nameof(TargetLanguage), Languages.Contains(value) ? value : "English", (m, v) => m.TargetLanguage = v);
    }

    public static bool PillEnabled
    {
        get => _model.PillEnabled;
        set => Set(nameof(PillEnabled), value, (m, v) => m.PillEnabled = v);
    }

    public static string Appearance
    {
        get => _model.Appearance;
        set => Set(nameof(Appearance), value, (m, v) => m.Appearance = v);
    }

    public static bool SoundsEnabled
    {
        get => _model.SoundsEnabled;
        set => Set(nameof(SoundsEnabled), value, (m, v) => m.SoundsEnabled = v);
    }

    public static bool LaunchAtLogin
    {
        get => _model.LaunchAtLogin;
        set => Set(nameof(LaunchAtLogin), value, (m, v) => m.LaunchAtLogin = v);
    }

    public static bool AutoPaste
    {
        get => _model.AutoPaste;
        set => Set(nameof(AutoPaste), value, (m, v) => m.AutoPaste = v);
    }

    public static string Microphone
    {
        get => _model.Microphone;
        // A null microphone is stored as an empty string.
        set => Set(nameof(Microphone), value ?? "", (m, v) => m.Microphone = v);
    }

    public static Shortcut TranslateShortcut
    {
        get => _model.TranslateShortcut;
        set => Set(nameof(TranslateShortcut), value, (m, v) => m.TranslateShortcut = v);
    }

    public static Shortcut EnhanceShortcut
    {
        get => _model.EnhanceShortcut;
        set => Set(nameof(EnhanceShortcut), value, (m, v) => m.EnhanceShortcut = v);
    }

    public static double PillX
    {
        get => _model.PillX;
        set => Set(nameof(PillX), value, (m, v) => m.PillX = v);
    }

    public static double PillY
    {
        get => _model.PillY;
        set => Set(nameof(PillY), value, (m, v) => m.PillY = v);
    }

    public static long LastUpdateCheck
    {
        get => _model.LastUpdateCheck;
        set => Set(nameof(LastUpdateCheck), value, (m, v) => m.LastUpdateCheck = v);
    }

    public static bool FirstRunDone
    {
        get => _model.FirstRunDone;
        set => Set(nameof(FirstRunDone), value, (m, v) => m.FirstRunDone = v);
    }
}
