/*
 * Checks PlanStore.RefreshAsync and PlanInfo against plans set through Backend.Stub.Grant: an
 * unpaid account, a word pack, a live trial and a paid plan, and how trial days are counted. Each
 * Grant changes the account on the server, and the next refresh must reflect it.
 */
using Dalrotec.Core;

namespace Dalrotec.Tests;

public class PlanTests
{
    [Fact]
    public async Task Refresh_reads_each_kind_of_plan()
    {
        var unpaid = await Backend.SignedInAsync();
        await PlanStore.RefreshAsync();
        Assert.Equal("Out of words", PlanStore.Info!.Title);
        Assert.Equal(0, PlanStore.Info.CreditWords);
        Assert.False(PlanStore.Info.IsUnlimited);

        Backend.Stub.Grant(unpaid, creditWords: 1_500);
        await PlanStore.RefreshAsync();
        Assert.Equal("Word pack", PlanStore.Info!.Title);
        Assert.Equal(1_500, PlanStore.Info.CreditWords);

        // An active trial takes over the title and hides the credit words, even though the pack is
        // still granted.
        Backend.Stub.Grant(unpaid, trialEndsAt: DateTimeOffset.UtcNow.AddDays(3), creditWords: 1_500);
        await PlanStore.RefreshAsync();
        Assert.True(PlanStore.Info!.IsTrialActive);
        Assert.Null(PlanStore.Info.CreditWords);
        Assert.Equal("Free trial — 3 days left", PlanStore.Info.Title);

        // A paid plan outranks the trial: the trial is not reported active and no credit count is
        // shown.
        Backend.Stub.Grant(unpaid, plan: "pro", trialEndsAt: DateTimeOffset.UtcNow.AddDays(3));
        await PlanStore.RefreshAsync();
        Assert.Equal("Pro", PlanStore.Info!.Title);
        Assert.False(PlanStore.Info.IsTrialActive);
        Assert.Null(PlanStore.Info.CreditWords);
    }

    [Fact]
    public void Trial_days_round_up_and_an_ended_trial_counts_for_nothing()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a free PlanInfo directly, with the trial ending the given span from now.
        PlanInfo Trial(TimeSpan left) => new("free", now.Add(left).ToUnixTimeMilliseconds(), 0, null);

        // Days left round up: 90 minutes gives 1 and 25 hours gives 2.
        Assert.Equal(1, Trial(TimeSpan.FromMinutes(90)).TrialDaysLeft);
        Assert.Equal("Free trial — 1 day left", Trial(TimeSpan.FromMinutes(90)).Title);
        Assert.Equal(2, Trial(TimeSpan.FromHours(25)).TrialDaysLeft);

        // A trial that ended five hours ago counts as 0 days and falls back to the out-of-words
        // title.
        var ended = Trial(TimeSpan.FromHours(-5));
        Assert.Equal(0, ended.TrialDaysLeft);
        Assert.False(ended.IsTrialActive);
        Assert.False(ended.IsUnlimited);
        Assert.Equal("Out of words", ended.Title);
    }
}
