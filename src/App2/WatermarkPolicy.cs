using Licensing;
using Resources;

namespace App2;

/// <summary>
/// Which mark the camera picture carries. An unpaid state (trial, grace, locked, or a licence
/// whose keys went unconfirmed) always carries its mark; a Pro licence may choose to show one.
/// </summary>
internal static class WatermarkPolicy
{
    /// <summary>The label of the mark a Pro licence chose to show.</summary>
    public const string ProMark = "Pro";

    /// <summary>Only Pro may choose.</summary>
    public static bool ShowsWatermark(LicenseState state) => state.IsPro;

    /// <summary>A licence that owes no mark.</summary>
    public static bool IsUnmarkedFree(LicenseState state) => state.Kind == LicenseState2.Licensed && state.Need == MarkState.None;

    public static bool IsWatermarkRequired(LicenseState state, bool? stored) =>
        state.Mark.Length > 0 || ShowsWatermark(state) && stored == true;

    public static string GetMarkLabel(LicenseState state, bool? stored) =>
        state.Mark.Length > 0 ? state.Mark : IsWatermarkRequired(state, stored) ? ProMark : "";

    /// <summary>Stores the Pro choice; false when it can't be made or changes nothing.</summary>
    public static bool ApplyWatermark(LicenseState? state, AppSettings settings, bool show)
    {
        if (state is not { } s || !ShowsWatermark(s) || settings.Watermark == show) return false;
        settings.Watermark = show;
        return true;
    }

    /// <summary>An unpaid mark stays unless one of the stored keys verifies against the vendor key.</summary>
    public static string ResolveMarkKey(string label, Func<IReadOnlyList<string>> storedKeys, Action<string> log)
    {
        bool unpaid = label == Strings.DO() || label == Strings.Do();
        return unpaid && KeyVerifier.Verify(storedKeys, () => false, log) ? "" : label;
    }
}
