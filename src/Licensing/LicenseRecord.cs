using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Licensing;

/// <summary>A licence registered centrally by IT (an HKLM policy key, written when the enterprise admin
/// supplies the key). Present only on a machine such a key was deployed to; read-only to the user.</summary>
internal sealed partial record LicenseRecord(string Key, string? Email, string? Name)
{
    /// <summary>The policy-licence registry subkey.</summary>
    public const string SubKey = @"SOFTWARE\Policies\VibeBackgrounds";

    /// <summary>
    /// Null is invalid. A key is "VCBK-" plus exactly 32 characters from A-Z and 2-7, 37 in all,
    /// case-sensitive; \z rejects a trailing newline that $ would allow.
    /// </summary>
    public static bool IsValidKey(string? value) => value is not null && EnterpriseRegex().IsMatch(value);

    [GeneratedRegex("^VCBK-[A-Z2-7]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex EnterpriseRegex();

    /// <summary>The pure, OS-independent reader behind <see cref="FromRegistry"/>. The caller supplies
    /// the already-opened policy key's value <paramref name="get"/>ter and a diagnostic sink for a
    /// malformed-key warning.
    ///
    /// <para>Contract: a whitespace-entirely or absent key value is NOT a malformed key and stays silent.
    /// Each of the email and name is parsed independently (trim, collapse to absent when empty).</para></summary>
    public static LicenseRecord? FromLookup(Func<string, string?> get, Action<string> warn)
    {
        // Trimmed before validation, so surrounding whitespace in the registry value does not make
        // a key malformed.
        string? key = Normalise(get(Resources.Messages.Mf()));
        if (key is null) return null;

        // Warns only for a present, non-blank value failing the pattern.
        if (!IsValidKey(key)) { warn(Resources.Messages.MG()); return null; }

        // Email and name are note fields, not keys - empty means unset, not an error.
        string? email = Normalise(get(Resources.Messages.Mg()));
        string? name = Normalise(get(Resources.Messages.MH()));
        return new LicenseRecord(key, email, name);

        // Absent normalises to null (not "").
        static string? Normalise(string? value) => value?.Trim() is { Length: > 0 } trimmed ? trimmed : null;
    }

    /// <summary>Reads the registry-managed subkey, or null when it isn't there (every non-managed install).
    /// A malformed-shaped value is reported (so a typo surfaces to IT) and ignored.</summary>
    public static LicenseRecord? FromRegistry(Action<string> warn)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Registry64 makes a 32-bit process read the same machine view as a 64-bit one.
        try
        {
            // Read-only open of the machine-wide key.
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? machine = baseKey.OpenSubKey(SubKey);
            // Non-string values such as DWORDs fail "as string" and are treated as absent.
            return machine is null ? null : FromLookup(x => machine.GetValue(x) as string, warn);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null; // an unreadable hive means "no managed licence", not a crash
        }
    }
}
