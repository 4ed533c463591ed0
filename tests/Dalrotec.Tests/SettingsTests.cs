/*
 * Checks that Settings values written after Init are saved to settings.json in that folder and
 * read back from it, and that an unusable value in the file is replaced by its default while the
 * other keys still load.
 */
using System.Text.Json;
using Dalrotec.Core;

namespace Dalrotec.Tests;

public class SettingsTests
{
    [Fact]
    public void Changed_settings_come_back_from_a_fresh_Init_with_the_pill_still_unplaced()
    {
        var saved = Directory.CreateTempSubdirectory().FullName;
        Settings.Init(saved);
        Settings.TargetLanguage = "German";
        Settings.AutoPaste = false;
        Settings.TranslateShortcut = new Shortcut { Key = 0x41, Ctrl = true, Alt = true, Display = "Ctrl + Alt + A" };

        // Another folder's change leaves other values in memory, so only the file can bring German back.
        Settings.Init(Directory.CreateTempSubdirectory().FullName);
        Settings.TargetLanguage = "French";
        Settings.AutoPaste = true;

        Settings.Init(saved);
        Assert.Equal("German", Settings.TargetLanguage);
        Assert.False(Settings.AutoPaste);
        Assert.Equal("Ctrl + Alt + A", Settings.TranslateShortcut.Display);
        Assert.True(Settings.TranslateShortcut.Alt);
        // PillX stays NaN, which marks the pill as never placed, because nothing set it.
        Assert.True(double.IsNaN(Settings.PillX));
    }

    [Fact]
    public void An_unknown_language_in_the_file_comes_back_as_English()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(
            Path.Combine(dir, "settings.json"),
            JsonSerializer.Serialize(new { TargetLanguage = "Klingon", SoundsEnabled = false }));

        Settings.Init(dir);

        // A language outside the known list comes back as English while SoundsEnabled from the
        // same file still loads.
        Assert.Equal("English", Settings.TargetLanguage);
        Assert.False(Settings.SoundsEnabled);
    }
}
