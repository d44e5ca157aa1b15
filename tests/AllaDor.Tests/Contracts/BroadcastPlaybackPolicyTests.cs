/*
 * Pins the broadcast priority and gain rules. Default priority follows the category without regard
 * to case, and null falls back to the same 55 as music. Preemption needs a strictly higher
 * priority after clamping. Tier names split between 47 and 48. Gain scaling saturates at the
 * 16-bit range instead of wrapping.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Tests.Contracts;

public sealed class BroadcastPlaybackPolicyTests
{
    [Theory]
    [InlineData("emergency", 100)]
    [InlineData("Scheduled", 40)]
    [InlineData("shout", 70)]
    [InlineData("local", 70)]
    [InlineData("music", 55)]
    [InlineData(null, 55)]
    public void DefaultPriority_FollowsCategory(string? category, int expected) =>
        Assert.Equal(expected, BroadcastPriorityPolicy.DefaultForCategory(category));

    [Fact]
    public void Preemption_NeedsStrictlyHigherClampedPriority()
    {
        Assert.True(BroadcastPriorityPolicy.IncomingCanPreempt(70, 55));
        Assert.False(BroadcastPriorityPolicy.IncomingCanPreempt(55, 55));
        // 500 is clamped to 100, which only equals the current priority, so it cannot preempt.
        Assert.False(BroadcastPriorityPolicy.IncomingCanPreempt(500, 100));
        // A scheduled task without its own priority takes the scheduled default of 40.
        Assert.Equal(40, BroadcastPriorityPolicy.ForScheduledTask(null));
        Assert.Equal("最高", BroadcastPriorityPolicy.GetTierDisplayName(99));
        Assert.Equal("低", BroadcastPriorityPolicy.GetTierDisplayName(47));
        Assert.Equal("中", BroadcastPriorityPolicy.GetTierDisplayName(48));
    }

    [Fact]
    public void Gain_ClampsLevelAndSaturatesSamples()
    {
        Assert.Equal(0.1f, BroadcastPlaybackGain.LevelToScale(0));
        // Levels 0 and 12 map to scales 0.1 and 0.9.
        Assert.Equal(0.9f, BroadcastPlaybackGain.LevelToScale(12));

        short[] samples = [1000, -1000, 30000, -30000];
        BroadcastPlaybackGain.ApplyToSamples(samples, 0.5f);
        Assert.Equal(new short[] { 500, -500, 15000, -15000 }, samples);
        BroadcastPlaybackGain.ApplyToSamples(samples, 3f);
        // 15000 × 3 = 45000 exceeds 32767, so the sample is held at short.MaxValue (and
        // short.MinValue for the negative one).
        Assert.Equal(new short[] { 1500, -1500, short.MaxValue, short.MinValue }, samples);
    }
}
