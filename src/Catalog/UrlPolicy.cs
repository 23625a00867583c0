/*
 * Makes and checks host names, scene addresses and origin rules. Host names are either random or
 * derived from a scene's Id. BuildUrl turns a scene's File into an escaped address on that host.
 * The origin checks feed EvaluateResourcePolicy, which sorts each request into allow, block or
 * library.
 */
namespace Catalog;

using System.Security.Cryptography;
using System.Text;
using App;
using Microsoft.Web.WebView2.Core;

internal static class UrlPolicy
{
    /// <summary>
    /// Eight random bytes give 16 lowercase hex characters, placed between the two resource parts.
    /// </summary>
    public static string CreateHostName()
        => Resources.Strings.GG() + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant() + Resources.Strings.Gg();

    public static bool IsHostName(string host)
    {
        // A valid name has length 21, a leading 'c', the Gg suffix and lowercase hex in positions
        // 1 to 16, so uppercase hex fails.
        if (host.Length == 21 && host[0] == 'c' && host.EndsWith(Resources.Strings.Gg(), StringComparison.Ordinal))
            return host.Substring(1, 16).All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');
        return false;
    }

    public static string ResolveHost(SceneDefinition scene)
    {
        string? host = scene.Host;
        // A missing or malformed Host falls back to a name built from the first 16 hex digits of
        // the SHA-256 of the Id, so one Id always gets the same host.
        if (host == null || !IsHostName(host))
            return Resources.Strings.GG() + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scene.Id))).Substring(0, 16).ToLowerInvariant() + Resources.Strings.Gg();
        return host;
    }

    /// <summary>The cache key of a fetched address as the given user agent sees it.</summary>
    public static string CacheKey(string url, string userAgent)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url + "\n" + userAgent))).ToLowerInvariant();

    /// <summary>Whether a redirect may be followed to this address.</summary>
    public static bool MayRedirectTo(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && !HostAllowlist.IsMachineBlocked(uri);

    public static string PrefixPath(string host) => Resources.Strings.FO() + host;

    public static bool IsCustomUnlinked(SceneDefinition scene) => scene.Source == ProfileSource.Custom && scene.Link == null;

    /// <summary>
    /// For example, "pack/img/a.png" gives "pack", and a File without a slash is returned whole.
    /// </summary>
    public static string GetFirstSegment(SceneDefinition scene)
    {
        int slash = scene.File.IndexOf('/');
        return slash >= 0 ? scene.File.Substring(0, slash) : scene.File;
    }

    public static string BuildUrl(SceneDefinition scene, string query = "")
    {
        int slash = scene.File.IndexOf('/');
        // The first segment is dropped, and a File with no slash uses the GD path instead.
        string path = slash < 0 ? Resources.Strings.GD() : scene.File.Substring(slash + 1);
        int mark = path.IndexOf('?');
        if (mark >= 0) path = path.Substring(0, mark);
        // Any query in File is cut off and each segment is escaped on its own, so "pack/img/a
        // b.png?x=1" ends in "img/a%20b.png".
        string url = PrefixPath(ResolveHost(scene)) + Resources.Strings.cN() + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        return query.Length != 0 ? url + Resources.Strings.f() + query : url;
    }

    /// <summary>
    /// This fails on an unparsable URL, a non-https scheme, a non-default port or user info, and
    /// the host is matched case-insensitively.
    /// </summary>
    public static bool IsSecureHostUrl(string url, string host)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
           && uri.UserInfo.Length == 0 && uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase);

    public static bool IsAllowedOrigin(string url, string host)
        => url.StartsWith(Resources.Strings.Fq(), StringComparison.Ordinal) || url.StartsWith(Resources.Strings.GH(), StringComparison.Ordinal) || IsSecureHostUrl(url, host);

    /// <summary>
    /// Allowed origins win first; NetworkHosts.IsRequestAllowed can only block, and anything it passes goes to
    /// Library.
    /// </summary>
    public static AccessDecision EvaluateResourcePolicy(string pageUrl, string url, CoreWebView2WebResourceContext context, string host)
    {
        if (IsAllowedOrigin(url, host)) return AccessDecision.Allow;
        if (!NetworkHosts.IsRequestAllowed(true, pageUrl, url, context)) return AccessDecision.Block;
        return AccessDecision.Library;
    }

    /// <summary>
    /// The origin is matched case-insensitively against the five entries in CameraOrigins.
    /// </summary>
    public static bool IsCameraOrigin(string origin) => CameraOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase);

    private static readonly string[] CameraOrigins =
        [Resources.Strings.fH(), Resources.Strings.Gh(), Resources.Strings.fh(), Resources.Strings.GI(), Resources.Strings.Gi()];
}
