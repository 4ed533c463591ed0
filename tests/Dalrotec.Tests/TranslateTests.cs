/*
 * Runs Translator.TranslateAsync against the backend stub with generated WAV clips. It checks the
 * returned text, the words charged to the plan, and the messages users see when the server refuses
 * or cannot be reached. Each test signs in a new account first. In the first test a granted word
 * pack lets the balance be followed through two calls and a plan refresh.
 */
using Dalrotec.Core;

namespace Dalrotec.Tests;

public class TranslateTests
{
    [Fact]
    public async Task Translate_and_Enhance_return_text_and_take_words_from_the_pack()
    {
        var email = await Backend.SignedInAsync();
        Backend.Stub.Grant(email, creditWords: 100);
        var clip = Backend.Wav(2);

        // The reply names the language and the clip length, so a 2-second clip yields text with
        // 2.0 seconds in it.
        var translated = await Translator.TranslateAsync(clip, OutputMode.Translate, "German", CancellationToken.None);
        Assert.Equal("German translation of 2.0 seconds of speech", translated);
        // Words are counted by splitting on spaces: 7 here, leaving 93 of 100 in the pack.
        var words = translated.Split(' ').Length;
        Assert.Equal(100 - words, PlanStore.Info!.CreditWords);
        Assert.Equal(words, PlanStore.Info.WordsUsed);

        var polished = await Translator.TranslateAsync(clip, OutputMode.Enhance, "German", CancellationToken.None);
        Assert.Equal("Polished Persian from 2.0 seconds of speech", polished);
        // The second call also costs 7 words, so 14 are used and 86 remain; each call updates
        // PlanStore.Info before any refresh.
        var used = words + polished.Split(' ').Length;
        Assert.Equal(100 - used, PlanStore.Info!.CreditWords);

        // The week's row that the plan reads agrees with what translate reported.
        await PlanStore.RefreshAsync();
        Assert.Equal(used, PlanStore.Info!.WordsUsed);
        Assert.Equal(100 - used, PlanStore.Info.CreditWords);
    }

    [Fact]
    public async Task An_unpaid_account_gets_the_servers_refusal_and_its_usage()
    {
        await Backend.SignedInAsync();

        // With no words granted, the server's refusal comes back as a TranslationException and the
        // plan info is still updated.
        var refused = await Assert.ThrowsAsync<TranslationException>(() =>
            Translator.TranslateAsync(Backend.Wav(1), OutputMode.Translate, "English", CancellationToken.None));

        Assert.Equal("You're out of words. Get a word pack to keep talking.", refused.Message);
        Assert.Equal("Out of words", PlanStore.Info!.Title);
        Assert.Equal(0, PlanStore.Info.CreditWords);
    }

    [Fact]
    public async Task With_no_backend_answering_the_user_is_told_to_check_the_connection()
    {
        await Backend.SignedInAsync();
        var clip = Backend.Wav(1);

        await Backend.UnreachableAsync(async () =>
        {
            // A lost connection also surfaces as a TranslationException, with the fixed connection
            // message.
            var lost = await Assert.ThrowsAsync<TranslationException>(() =>
                Translator.TranslateAsync(clip, OutputMode.Translate, "English", CancellationToken.None));
            Assert.Equal("Could not reach the Dalrotec server. Check your connection.", lost.Message);
        });
    }
}
