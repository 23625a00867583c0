namespace App;

using System;
using System.Linq;

/// <summary>
/// Keeps a test run from opening the real webcam unless it is given a
/// caller clip, runs without a caller, or is explicitly allowed to.
/// </summary>
public static class TestRunGuard
{
    public const string Refusal = "refused: test run without --caller-clip or --no-caller would open the real webcam; pass --allow-webcam for a live test with Welvetia present";

    /// <summary>Test mode is ON: any of the switches that put the agent into
    /// test mode.</summary>
    public static bool ContainsTestFlag(string[] arguments)
        => arguments.Any(a => TestFlags.Contains(a)
            || a.StartsWith(Resources.Strings.RK(), StringComparison.Ordinal) && a != Resources.Strings.Be());

    /// <summary>None of the switches that keep a test run off the real
    /// webcam is present.</summary>
    public static bool LacksWebcamFlags(string[] arguments)
        => !arguments.Contains(Resources.Strings.Be())
            && !arguments.Contains(Resources.Strings.BF())
            && !arguments.Contains(Resources.Strings.Bf())
            && !arguments.Contains(Resources.Strings.BG());

    /// <summary>The refusal a test-mode run gets when it would open the real
    /// webcam, or null when the run is allowed.</summary>
    public static string GetAllowedCameraId(string[] arguments)
    {
        // Yields null unless this is a test run with none of the webcam-guarding switches and
        // without the Bg() switch.
        if (!ContainsTestFlag(arguments)
            || !LacksWebcamFlags(arguments)
            || arguments.Contains(Resources.Strings.Bg())) return null;
        return Resources.Strings.BH();
    }

    /// <summary>
    /// Matched exactly and case-sensitively. Other switches are caught only by the prefix test
    /// above.
    /// </summary>
    private static readonly string[] TestFlags =
    [
        Resources.Strings.Bh(), Resources.Strings.BI(), Resources.Strings.Bi(), Resources.Strings.BJ(),
        Resources.Strings.Bj(), Resources.Strings.BK(), Resources.Strings.Bk(), Resources.Strings.BL(),
        Resources.Strings.Bl(), Resources.Strings.BM(), Resources.Strings.Bm(), Resources.Strings.BN(),
        Resources.Strings.Bn()
    ];
}
