using Microsoft.Web.WebView2.Core;

namespace Catalog;

/// <summary>One language's copy of a scene: its name, description, tip and per-entry labels.</summary>
internal sealed record SceneTranslation(string? Name, string? Description, string? Tip,
    Dictionary<string, TranslatedLabel> Events, Dictionary<string, TranslatedLabel> Calm, Dictionary<string, TranslatedLabel> Options);

/// <summary>A translated label with its optional note and off-switch label.</summary>
internal sealed record TranslatedLabel(string Label, string? Note, string? OffLabel);

/// <summary>A company or catalogue scene unpacked on disk.</summary>
internal sealed record SceneRecord(string Id, string Name, long Version, bool Still, string? LightingTip, string Folder);

/// <summary>The query parameter that carries the cache mark.</summary>
internal static class CacheMark
{
    public const string Key = "v";
}

/// <summary>The path under which the gallery serves scene pages.</summary>
internal static class GalleryPath
{
    public const string Prefix = "/scenes/";
}

/// <summary>The gallery host that serves scene pages.</summary>
internal static class Gallery
{
    public const string Host = "gallery.example";
}

/// <summary>What a scene page's API answers once it is ready: the probe's String(true), as the JSON text a script run returns.</summary>
internal static class ScenePage
{
    public const string ReadyAnswer = "\"true\"";
}

/// <summary>Checks the relative paths inside a scene archive.</summary>
internal static class PathGuard
{
    /// <summary>Why the path may not be written under the destination, or null when it may.</summary>
    public static string? Problem(string path)
    {
        if (path.Length == 0 || path.Length > 260) return "empty or too long";
        if (path[0] == '/' || path.Contains(':')) return "absolute";
        if (path.Any(char.IsControl)) return "control character";
        string[] parts = path.TrimEnd('/').Split('/');
        foreach (string part in parts)
        {
            if (part is "" or "." or "..") return "empty, . or .. segment";
            // Windows drops a trailing dot or space, so two names could land on one file.
            if (part.EndsWith('.') || part.EndsWith(' ')) return "trailing dot or space";
        }
        return null;
    }

    /// <summary>The key two paths share when they name the same file on Windows.</summary>
    public static string FileKey(string path) => path.TrimEnd('/').ToLowerInvariant();
}

/// <summary>The hosts scene content may reach, as the machine policy sets them.</summary>
internal static class NetworkHosts
{
    public static IReadOnlyList<string>? Hosts => HostAllowlist.Machine?.Entries;

    /// <summary>False when the request must be blocked; HTTPS can be required on top of the policy.</summary>
    public static bool IsRequestAllowed(bool requireHttps, string pageUrl, string url, CoreWebView2WebResourceContext context)
        => requireHttps ? HostAllowlist.IsHttpsAllowed(url, HostAllowlist.MachineFilter) : !HostAllowlist.IsBlockedByMachine(url);
}
