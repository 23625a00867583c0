/*
 * Turns raw policy entries into a set of exact hosts and a list of wildcard domains, then checks
 * hosts and URLs against them. Norm gives one canonical form, used both for entries and for the
 * hosts being checked, so lookups compare ordinally. The machine-wide policy is read from the
 * registry once per process through a Lazy and shared by the static helpers. When no policy
 * exists, those helpers allow everything.
 */
using System.Globalization;
using System.Net;
using Microsoft.Win32;

namespace Catalog;

// Machine policy for scene hosts: one registry value lists the HTTPS hosts scene content may come from.
// An entry is an exact host or "*.domain", which allows the domain itself and its subdomains, never a
// mere suffix. IP addresses match as exact literals only, never through a wildcard.
// A missing value means no policy; an unreadable one is logged and also treated as no policy.
internal sealed class HostAllowlist
{
    public const string KeyPath = "SOFTWARE\\Policies\\VibeBackgrounds";
    public const string ValueName = "SceneHosts";
    /// <summary>
    /// Normalised entries in first-seen order with duplicates removed and "*." restored on
    /// wildcards; used when the policy is logged.
    /// </summary>
    public IReadOnlyList<string> Entries { get; }
    readonly HashSet<string> _exact = new(StringComparer.Ordinal);
    readonly List<string> _domains = new();

    /// <summary>
    /// An entry that fails Norm is skipped rather than failing the whole list. "*.1.2.3.4" is
    /// dropped because IP addresses never match wildcards, and a repeated host or domain is kept
    /// once.
    /// </summary>
    HostAllowlist(IEnumerable<string> values)
    {
        var entries = new List<string>();
        foreach (var raw in values)
        {
            var wild = (raw ?? "").Trim();
            var domain = wild.StartsWith("*.", StringComparison.Ordinal);
            var host = Norm(domain ? wild[2..] : wild);
            if (host == null) continue;
            if (domain)
            {
                if (IPAddress.TryParse(host, out _) || _domains.Contains(host)) continue;
                _domains.Add(host);
                entries.Add("*." + host);
            }
            else if (_exact.Add(host))
                entries.Add(host);
        }
        Entries = entries;
    }

    /// <summary>
    /// Null means no policy, while an empty list gives a policy with no entries, which allows no
    /// host.
    /// </summary>
    public static HostAllowlist? Create(IEnumerable<string>? c)
    {
        if (c == null) return null;
        return new HostAllowlist(c);
    }

    /// <summary>
    /// Brackets are stripped, so "[::1]" and "::1" normalise alike. An IP gets its canonical text;
    /// a name goes through IDN-to-ASCII and must then be a DNS name. Text such as "a b" or "*.x"
    /// returns null.
    /// </summary>
    static string? Norm(string c)
    {
        var h = c.Trim().TrimEnd('.').Trim('[', ']');
        if (h.Length is 0 or > 253
            || h.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch) || ch is '*' or '/' or '@' or '\\'))
            return null;
        if (IPAddress.TryParse(h, out var ip)) return ip.ToString().ToLowerInvariant();
        try { h = new IdnMapping().GetAscii(h); } catch (ArgumentException) { return null; }
        return Uri.CheckHostName(h) == UriHostNameType.Dns ? h.ToLowerInvariant() : null;
    }

    public bool IsAllowed(string? c)
    {
        var h = c == null ? null : Norm(c);
        if (h == null) return false;
        if (_exact.Contains(h))
            return true;
        // An IP that is not an exact entry is refused here, before the wildcard loop can match it.
        if (IPAddress.TryParse(h, out _)) return false;
        // "*.example.com" admits "example.com" and "a.example.com" but not "badexample.com",
        // because the suffix must follow a dot.
        foreach (var domain in _domains)
            if (h == domain || h.EndsWith("." + domain, StringComparison.Ordinal))
                return true;
        return false;
    }

    public bool IsUriAllowed(Uri c)
        => IsAllowed(c.IdnHost);

    /// <summary>
    /// Loaded on first use; later registry changes are not seen while the process runs.
    /// </summary>
    static readonly Lazy<HostAllowlist?> MachinePolicy = new(LoadMachinePolicy);
    public static HostAllowlist? Machine => MachinePolicy.Value;
    public static Func<string, bool>? MachineFilter
        => Machine is { } b ? b.IsAllowed : null;
    /// <summary>
    /// Only https with port 443, whether explicit or default, passes. A null hostAllowed skips the
    /// host test, and MachineFilter gives null when there is no policy.
    /// </summary>
    public static bool IsHttpsAllowed(string? c, Func<string, bool>? hostAllowed)
        => Uri.TryCreate(c, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
                                                         && u.Port == 443
                                                         && (hostAllowed == null || hostAllowed(u.IdnHost));

    // A URL the machine policy would refuse; unparsable URLs count as refused while a policy exists.
    public static bool IsBlockedByMachine(string? c)
        => c != null && Machine is { } b && (!Uri.TryCreate(c, UriKind.Absolute, out var u) || !b.IsUriAllowed(u));

    public static bool IsMachineBlocked(Uri c)
        => (Machine is { } b && !b.IsUriAllowed(c));

    /// <summary>
    /// REG_MULTI_SZ arrives as string[] and REG_SZ as a string that is split on the separators. A
    /// value of any other type gives an empty list, so a policy exists that allows no host.
    /// </summary>
    public static IEnumerable<string>? ParseHostList(object? c)
        => c switch
        {
            null => null,
            string[] array => array,
            string s => s.Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            _ => Array.Empty<string>()
        };

    static HostAllowlist? LoadMachinePolicy()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view makes a 32-bit process read the same key. A missing key or value
            // reaches Create as null and means no policy.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = root.OpenSubKey(KeyPath);
            var policy = Create(ParseHostList(k?.GetValue(ValueName)));
            Console.WriteLine(policy == null
                ? "vibe-gate: no <scene-host> list policy (SOFTWARE\\Policies\\VibeBackgrounds\\SceneHosts); nothing queried"
                : $"vibe-gate: <scene-host> policy ({policy.Entries.Count}): {string.Join(" ", policy.Entries)}");
            return policy;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Console.WriteLine("vibe-gate: <scene-host> policy source unreadable; default cards: " + ex.Message);
            return null;
        }
    }
}
