using Licensing;
using SceneHost;
using Xunit;

namespace Program.Tests;

public class TrialTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// 0 days reads as day 1. Days 16 to 20 are grace; from day 21 the licence is locked.
    /// </summary>
    [Theory]
    [InlineData(0, LicenseState2.Trial, 1)]
    [InlineData(15, LicenseState2.Trial, 15)]
    [InlineData(16, LicenseState2.Grace, 16)]
    [InlineData(20, LicenseState2.Grace, 20)]
    [InlineData(21, LicenseState2.Locked, 21)]
    internal void DaysLeftGiveTrialGraceAndLock(int days, LicenseState2 kind, int day)
    {
        var state = LicenseState.FromDaysLeft(days);
        Assert.Equal(kind, state.Kind);
        Assert.Equal(day, state.Day);
    }

    [Fact]
    public void TrialDayCountsOnAndSurvivesTheClockMovedBack()
    {
        var start = new TimeWindow(T0, T0);
        // From T0 to T0+10, counting both ends, gives 11 days.
        var (days, later) = TimeWindowMath.ExtendWindow(start, T0.AddDays(10));
        Assert.Equal(11, days);
        // With the clock moved back to T0+3, Start shifts to T0-7. The span stays 10 days, so the
        // count stays 11.
        var (back, kept) = TimeWindowMath.ExtendWindow(later, T0.AddDays(3));
        Assert.Equal(11, back);
        Assert.Equal(T0.AddDays(3), kept.Latest);
        Assert.Equal(T0.AddDays(-7), kept.Start);
    }

    [Fact]
    public void UnionTakesEarliestStartAndLatestMoment()
    {
        var merged = TimeWindowMath.Union(new TimeWindow(T0.AddDays(3), T0.AddDays(9)), new TimeWindow(T0.AddDays(1), T0.AddDays(7)));
        Assert.Equal(new TimeWindow(T0.AddDays(1), T0.AddDays(9)), merged);
        var one = new TimeWindow(T0, T0);
        // Null merged with a window returns that same instance.
        Assert.Same(one, TimeWindowMath.Union(null, one));
        Assert.Null(TimeWindowMath.Union(null, null));
    }
}
