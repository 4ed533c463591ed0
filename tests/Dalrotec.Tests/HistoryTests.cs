/*
 * Checks the static HistoryStore: dictations added after Init are written to history.json in the
 * given folder and come back newest first when that folder is loaded again, and the saved entries
 * feed the word, speed and day statistics. Init on another folder empties the list in memory, so
 * reading a folder back shows the file holds the data, not state left from earlier calls.
 */
using System.Text.Json;
using Dalrotec.Core;

namespace Dalrotec.Tests;

public class HistoryTests
{
    [Fact]
    public void Dictations_survive_a_fresh_Init_newest_first()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        HistoryStore.Init(dir);
        var changes = 0;
        Action counted = () => changes++;
        HistoryStore.Changed += counted;
        try
        {
            HistoryStore.Add("Good morning everyone", 2.5, OutputMode.Translate.Value());
            HistoryStore.Add("صبح بخیر", 1.5, OutputMode.Enhance.Value());
        }
        finally
        {
            HistoryStore.Changed -= counted;
        }

        // An empty folder first clears the items, so the next Init can only get them from the
        // file.
        HistoryStore.Init(Directory.CreateTempSubdirectory().FullName);
        Assert.Empty(HistoryStore.Items);

        HistoryStore.Init(dir);
        // Two Add calls raised Changed twice; the reloads came after the handler was removed.
        Assert.Equal(2, changes);
        Assert.Equal(new[] { "صبح بخیر", "Good morning everyone" }, HistoryStore.Items.Select(t => t.Text));
        Assert.Equal("enhance", HistoryStore.Items[0].Mode);
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now), HistoryStore.Items[0].LocalDate);
    }

    [Fact]
    public void Statistics_count_words_minutes_and_local_days()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var today = new DateTimeOffset(DateTime.Today.AddHours(12));
        var yesterday = today.AddDays(-1);
        File.WriteAllText(Path.Combine(dir, "history.json"), JsonSerializer.Serialize(new[]
        {
            new Transcription("one two three", today.ToUnixTimeMilliseconds(), 30, "translate"),
            new Transcription("four  five\nsix seven eight", today.AddHours(-1).ToUnixTimeMilliseconds(), 30, "enhance"),
            new Transcription("nine ten", yesterday.ToUnixTimeMilliseconds(), 60, "translate"),
        }));

        HistoryStore.Init(dir);

        // Words are split on any whitespace, so 3 + 5 + 2 = 10 despite the double space and
        // newline; over 30 + 30 + 60 = 120 seconds, 10 words give 5 a minute; entries at noon and
        // 11:00 today and noon yesterday make 2 local days.
        Assert.Equal(10, HistoryStore.TotalWords);
        Assert.Equal(5, HistoryStore.WordsPerMinute);
        Assert.Equal(2, HistoryStore.DaysUsed);
    }

    [Fact]
    public void Clear_empties_the_list_and_the_file()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        HistoryStore.Init(dir);
        HistoryStore.Add("to be forgotten", 3, "translate");

        HistoryStore.Clear();
        Assert.Empty(HistoryStore.Items);
        // An empty history reports a speed of 0.
        Assert.Equal(0, HistoryStore.WordsPerMinute);

        HistoryStore.Init(dir);
        Assert.Empty(HistoryStore.Items);
    }
}
