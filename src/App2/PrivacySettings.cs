/*
 * Maps camera access modes to privacy page names and builds their language-aware paths. A second
 * class reads the Windows registry to tell whether camera consent has been refused. Section paths
 * join Strings.Fc() with a page name and go through PrefixHelper, so they follow its language
 * prefix rule.
 */
using Microsoft.Win32;
using Resources;

namespace App2;

internal static class PrivacySettings
{
    /// <summary>
    /// Windows Settings URI that opens the camera privacy page.
    /// </summary>
    public const string SettingsUri = "ms-settings:privacy-webcam";
    public const string StartSection = "restart";

    /// <summary>
    /// Each of the four known modes gets its own page; any other mode gets Strings.EL().
    /// </summary>
    public static string GetPrivacyPageName(string mode)
        => mode == Strings.cO() ? Strings.Fa()
            : mode == Strings.cP() ? Strings.FB()
            : mode == Strings.co() ? Strings.Fb()
            : mode == Strings.cn() ? Strings.FC()
            : Strings.EL();

    public static string BuildPrivacyPath(string lang, string mode)
        => BuildSectionPath(lang, GetPrivacyPageName(mode));

    public static string BuildSectionPath(string lang, string section)
        => PrefixHelper.BuildPrefixedPath(lang, Strings.Fc() + section);

    /// <summary>
    /// Accepts only 1 to 20 ASCII lowercase letters. "restart" passes, while "Restart", "re-start"
    /// and the empty string fail; a null value throws on Length.
    /// </summary>
    public static bool IsValidSectionName(string value)
    {
        int n = value.Length;
        return n is > 0 and <= 20 && value.All(c => c is >= 'a' and <= 'z');
    }
}

// This checks the three registry values where Windows may record a refused camera consent.
internal static class WebcamAccessChecker
{
    /// <summary>
    /// Absent registry entries arrive here as null. The checks short-circuit from left to right.
    /// </summary>
    public static bool IsAnyDenied(string? machine, string? user, string? app)
        => Refused(machine) || Refused(user) || Refused(app);

    static bool Refused(string? value)
        => string.Equals(value, Strings.FD(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false off Windows and when the registry cannot be read, so a read failure counts as
    /// not blocked. Otherwise it checks the machine and user entries under Strings.Fd() and the
    /// user entry under Strings.FE().
    /// </summary>
    public static bool IsWebcamBlocked()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return IsAnyDenied(Value(Registry.LocalMachine, Strings.Fd()),
                Value(Registry.CurrentUser, Strings.Fd()),
                Value(Registry.CurrentUser, Strings.FE()));
        }
        catch (Exception e)
            when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return false; }
    }

    /// <summary>
    /// Reads the value Strings.Fe() and disposes the key; a missing subkey or a non-string value
    /// yields null.
    /// </summary>
    static string? Value(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path); return key?.GetValue(Strings.Fe()) as string;
    }
}
