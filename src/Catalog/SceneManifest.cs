using System.Text;
using System.Text.Json;

namespace Catalog;

// Checks for scene pages kept outside WebView2: the scene URL test, the frame URL test, response
// failure, the bounded JSON declaration, and the probe expressions run in the page.
internal static class SceneManifest
{
    /// <summary>
    /// The limit is in UTF-8 bytes. ManifestScript slices 262145 characters, one past it, so an
    /// oversized declaration still arrives oversized and is rejected rather than cut down to fit.
    /// </summary>
    public const int ManifestMaxBytes = 256 * 1024;

    // How long a page has to answer the probes in total.
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);
    // How long a page has to bind vibeApp v1.
    public static readonly TimeSpan ApiWait = TimeSpan.FromSeconds(4);

    // booleans only
    public const string AnswersScript
        = "String(typeof vibeApp === 'object' && vibeApp !== null && vibeApp.api === 1 && typeof window.vibeScene === 'object' && window.vibeScene !== null)";

    // Inside frames only the scene object is checked.
    public const string FrameAnswersScript
        = "String(typeof window.vibeScene === 'object' && window.vibeScene !== null)";

    // The page's JSON declaration, read defensively and capped in length.
    public const string ManifestScript
        = "(() => { try { const e = document.getElementById('vibe-scene'); " +
          "return e && String(e.type).toLowerCase() === 'application/json' " +
          "? String(e.textContent).slice(0, 262145) : null; } catch (x) { return null; } })()";

    /// <summary>
    /// The host compares case-insensitively after trailing dots are stripped. The path prefix
    /// compares ordinally, so case matters.
    /// </summary>
    public static bool IsSceneUrl(Uri c)
        => c.Scheme == Uri.UriSchemeHttps && c.IsDefaultPort
                                          && c.IdnHost.TrimEnd('.').Equals(Gallery.Host, StringComparison.OrdinalIgnoreCase)
                                          && c.AbsolutePath.StartsWith(GalleryPath.Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Labels are 1–63 characters with no hyphen at either end, and the final label is 2–63
    /// letters. Single-label hosts and IP literals fail. Input is lowercased first because the
    /// pattern has no IgnoreCase.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex FrameHost
        = new(@"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.(?!-)[a-z0-9-]{1,63}(?<!-))*\.[a-z]{2,63}$",
              System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // A frame URL: HTTPS on the default port with a well-formed host name.
    public static bool IsFrameUrl(string? c)
        => Uri.TryCreate(c, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort
                                                         && FrameHost.IsMatch(u.IdnHost.TrimEnd('.').ToLowerInvariant());

    // Unreachable, or an HTTP error status.
    public static bool IsFailedResponse(bool c, int d)
        => !c || d >= 400;

    public static bool IsApiReady(string? c)
        => c == ScenePage.ReadyAnswer;

    // The inert <script type="application/json"> declaration: too large, malformed or not an object
    // is invalid.
    public static bool IsInvalidManifest(string? c)
    {
        // A page with no declaration is not invalid.
        if (c == null) return false;
        if (Encoding.UTF8.GetByteCount(c) > ManifestMaxBytes) return true;
        try
        {
            // Trailing commas and comments are tolerated. Nesting deeper than 24 throws and counts
            // as invalid.
            using var d = JsonDocument.Parse(c, new JsonDocumentOptions
            {
                AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 24,
            });
            return d.RootElement.ValueKind != JsonValueKind.Object;
        }
        catch (JsonException) { return true; }
    }

    // Unwraps the JSON string ExecuteScriptAsync hands back.
    public static string? ReadJsonString(string? c)
    {
        // WebView2 returns "null" for a null or undefined script result.
        if (string.IsNullOrEmpty(c) || c == "null") return null;
        try { return JsonSerializer.Deserialize<string>(c); } catch (JsonException) { return null; }
    }

    public static string[] ToLowerNames(IEnumerable<ResourceBlockKind> c)
        => c.Select(h => h.ToString().ToLowerInvariant()).ToArray();

    // What a typed URL reaches: no safe URL is a link, a host the allowlist refuses is blocked.
    public static (Uri? Uri, ResourceBlockKind? Outcome) ResolveSceneUrl(string? c, HostAllowlist? d)
    {
        // With no allowlist every safe URL resolves.
        var host = HostNormalizer.ToUri(c);
        if (host == null)
            return (null, ResourceBlockKind.Link);
        return d is not null && !d.IsUriAllowed(host)
            ? (host, ResourceBlockKind.Blocked)
            : (host, null);
    }
}
