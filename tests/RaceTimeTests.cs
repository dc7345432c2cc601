/*
 * Checks race time formatting: signed differences with two decimals, scores shown as minutes,
 * seconds and milliseconds, and N/A for a negative time.
 */
using Xunit;

public class RaceTimeTests
{
    [Fact]
    public void TimeDiffShowsSignAndEnoughDecimals()
    {
        long a = RaceTimeUtil.TimeToScore(61.5f).Value, b = RaceTimeUtil.TimeToScore(60f).Value;
        Assert.Equal("+1.50", RaceTimeUtil.FormatTimeDiff(a, b));
        Assert.Equal("-1.50", RaceTimeUtil.FormatTimeDiff(b, a));
        Assert.Equal("1:01.500", RaceTimeUtil.FormatScore(a));
        Assert.Equal("N/A", RaceTimeUtil.FormatTime(-1f));
    }
}
