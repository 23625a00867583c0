/*
 * Manages the per-user Windows login startup entry: a command in the Run key, and the Off record
 * that Windows Settings can keep under StartupApproved. IsStartupEnabled needs both a matching
 * command and no disabled record. WriteStartupEntry writes or removes the command, and
 * SetStartupFromChoice maps a user choice onto it. Registry calls are skipped off Windows.
 */
using Microsoft.Win32;
using Resources;

namespace App2;

internal static class StartupRegistry
{
    public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run", Name = "MiviRio", Flag = "--at-login";
    public const string ApprovedKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";

    /// <summary>
    /// IsStartupEnabled compares against this exact string, so writing and checking must use the
    /// same exe path.
    /// </summary>
    public static string BuildRunCommand(string dir) => Strings.ex() + dir + Strings.eY();

    /// <summary>
    /// Needs more than three characters and an absolute-looking path: a colon at index 1, a
    /// Strings.ey() start or a rooted path. The file name must not be Strings.eZ() and the value
    /// must end with Strings.ez(). With no slash, LastIndexOfAny gives -1, so the whole value is
    /// taken as the file name.
    /// </summary>
    public static bool IsExecutablePath(string value, bool self)
        => !self && value is { Length: > 3 } dir
           && (dir[1] == ':' || dir.StartsWith(Strings.ey()) || Path.IsPathRooted(dir))
           && !dir[(dir.LastIndexOfAny(new[] { '\\', '/' }) + 1)..].Equals(Strings.eZ(), StringComparison.OrdinalIgnoreCase)
           && dir.EndsWith(Strings.ez(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a non-empty byte array whose first byte has its low bit set counts as disabled. For
    /// example, 0x03 is disabled, while 0x02 is not, and neither is a null or non-byte value.
    /// </summary>
    public static bool IsStartupDisabledValue(object? value) => value is byte[] bytes && bytes.Length > 0 && (bytes[0] & 1) == 1;

    public static bool IsStartupEnabled(string exe, string Run = RunKey, string Approved = ApprovedKey)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var run = Registry.CurrentUser.OpenSubKey(Run);
        // The Run value must equal the built command exactly, including case. Opening the Run key
        // is outside the try, so its exceptions reach the caller.
        if (run?.GetValue(Strings.aW()) is not string value || value != BuildRunCommand(exe)) return false;
        try
        {
            // A missing approval key or value counts as enabled, and a failed read of it also
            // returns true.
            using var approved = Registry.CurrentUser.OpenSubKey(Approved);
            return !IsStartupDisabledValue(approved?.GetValue(Strings.aW()));
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        { return true; }
    }

    public static void SetStartupFromChoice(string exe, string want, string runKey = RunKey, string approvedKey = ApprovedKey)
    {
        // Only Strings.Cl(), meaning on, and Strings.DU(), meaning off, have any effect; any other
        // choice leaves the registry as it is.
        if (want == Strings.Cl() || want == Strings.DU()) WriteStartupEntry(exe, want == Strings.Cl(), runKey, approvedKey);
    }

    // Turning startup on also clears any Off record that Windows Settings left in the approval key.
    public static void WriteStartupEntry(string exe, bool on, string runKey = RunKey, string approvedKey = ApprovedKey)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // CreateSubKey opens the Run key for writing and creates it if it is absent.
            using var run = Registry.CurrentUser.CreateSubKey(runKey);
            if (on)
                run.SetValue(Strings.aW(), BuildRunCommand(exe));
            else if (run.GetValue(Strings.aW()) is not null) run.DeleteValue(Strings.aW());
            if (on)
            {
                // The approval key is opened writable only if it exists, and DeleteValue with
                // false ignores a missing value.
                using var approved = Registry.CurrentUser.OpenSubKey(approvedKey, true);
                approved?.DeleteValue(Strings.aW(), false);
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        { Console.WriteLine(Strings.aX() + e.Message); }
    }
}
