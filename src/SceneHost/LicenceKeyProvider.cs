/*
 * Supplies the licence key as bytes by reading a string from the registry. LicenceKeyProvider asks
 * an IStringResolver for the value and returns it trimmed and UTF-8 encoded. RegistryValueReader
 * fulfils that request under HKEY_LOCAL_MACHINE by trying the 64-bit registry view and then the
 * 32-bit view.
 */
namespace SceneHost;

using System.Text;
using Licensing;
using Microsoft.Win32;

/// <summary>
/// Reads the licence key that the installer stores under HKEY_LOCAL_MACHINE.
/// </summary>
internal sealed class LicenceKeyProvider : IByteStore
{
    private readonly IStringResolver inner;

    public const string SubKey = @"SOFTWARE\VibeBackgrounds";
    public const string ValueName = "LicenceKey";

    public LicenceKeyProvider(IStringResolver inner) => this.inner = inner;

    public byte[]? GetData()
    {
        string? value = inner.Resolve(@"SOFTWARE\VibeBackgrounds", "LicenceKey");
        // A missing value yields null rather than an empty array.
        if (value is null) return null;
        return Encoding.UTF8.GetBytes(value.Trim());
    }

    public void SetData(byte[] value)
    {
    }
}

internal sealed class RegistryValueReader : IStringResolver
{
    public string? Resolve(string subKey, string valueName)
    {
        // The 64-bit view is tried first, and the first non-blank string found wins.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? key = baseKey.OpenSubKey(subKey);
                // Non-string values and whitespace-only strings are skipped. The value is returned
                // untrimmed, and trimming is left to the caller.
                if (key?.GetValue(valueName) is string value && value.Trim().Length > 0)
                {
                    return value;
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
