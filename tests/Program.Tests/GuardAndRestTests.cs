using App;
using Resources;
using Xunit;

namespace Program.Tests;

public class GuardAndRestTests
{
    [Fact]
    public void TestRunWithoutWebcamSwitchIsRefusedAndGuardedRunsPass()
    {
        Assert.NotNull(TestRunGuard.GetAllowedCameraId(new[] { Strings.RK() + "x" }));
        Assert.Null(TestRunGuard.GetAllowedCameraId(new[] { Strings.Bh(), Strings.BF() }));
        Assert.Null(TestRunGuard.GetAllowedCameraId(new[] { Strings.Bh(), Strings.Bg() }));
        Assert.Null(TestRunGuard.GetAllowedCameraId(new[] { Strings.Be() }));
    }

    [Fact]
    public void RestsOnceAfterIdleAndWakesOnInput()
    {
        var rest = new RestPolicy(15, 0);
        Assert.Equal(RestPolicy.RestState.None, rest.Evaluate(true, 40, 10));
        Assert.Equal(RestPolicy.RestState.Rest, rest.Evaluate(true, 40, 20));
        Assert.Equal(RestPolicy.RestState.None, rest.Evaluate(true, 50, 30));
        Assert.Equal(RestPolicy.RestState.Wake, rest.Evaluate(true, 1, 31));
        Assert.False(rest.Resting);
    }

    [Fact]
    public void DisabledNeverOrPreviewingDoNotRest()
    {
        var rest = new RestPolicy(15, 0);
        Assert.Equal(RestPolicy.RestState.Rest, rest.Evaluate(true, null, 100));
        Assert.Equal(RestPolicy.RestState.WakePreview, rest.Evaluate(true, null, 101, previewing: true));
        Assert.Equal(RestPolicy.RestState.None, rest.Evaluate(false, null, 500));
        rest.After = 0;
        Assert.Equal(RestPolicy.RestState.None, rest.Evaluate(true, null, 900));
    }
}
