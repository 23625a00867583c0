/*
 * Turns a day count or a licensed edition into a display state holding its kind, a day number, the
 * edition and a mark flag, and derives labels and feature checks from it.
 */
using System;
namespace Licensing;

readonly record struct LicenseState(LicenseState2 Kind, int Day, byte Edition = 0, MarkState Need = MarkState.None) {
    public static LicenseState FromDaysLeft(int c) {
        // Counts of 15 or less give Trial with the day clamped to at least 1, so 0 or −3 show as
        // 1; 16 to 20 give Grace; above 20 gives Locked.
        if (c <= 15) return new LicenseState(LicenseState2.Trial, Math.Max(1, c));
        if (c <= 20) return new LicenseState(LicenseState2.Grace, c);
        return new LicenseState(LicenseState2.Locked, c);
    }
    public static LicenseState FromEdition(byte c) {
        return new LicenseState(LicenseState2.Licensed, 0, c);
    }

    public bool IsPro => Kind == LicenseState2.Licensed && Edition >= 2;
    /// <summary>
    /// Trial unlocks Pro features too; Grace and Locked do not.
    /// </summary>
    public bool ProUnlocked => IsPro || Kind == LicenseState2.Trial;
    public override string ToString() => Kind != LicenseState2.Licensed ? $"{Kind.ToString().ToLowerInvariant()} · {Day}" : (IsPro ? "Pro" : "Standard");
    /// <summary>
    /// A Licensed state shows a dot only when built by FromMarkedEdition, Trial always shows one,
    /// Grace and Locked show a cross.
    /// </summary>
    public string Mark => Kind switch { LicenseState2.Licensed => Need == MarkState.Marked ? "·" : "", LicenseState2.Trial => "·", _ => "✕", };
    public static LicenseState FromMarkedEdition(byte c) {
        return new LicenseState(LicenseState2.Licensed, 0, c, MarkState.Marked);
    }
    public string NeedName => Need switch { MarkState.Marked => "Standard", MarkState.Paused => "active seat", _ => "a license", };
}
