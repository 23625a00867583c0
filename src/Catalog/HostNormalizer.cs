using Licensing;

namespace Catalog;

// Normalising a user-typed URL into a candidate, kept apart from WebView2: a URL on a non-default
// port is refused.
internal static class HostNormalizer
{
    public static Uri? ToUri(string? c)
    {
        var u = UriValidator.ParseSafeUri(c);
        return u is { IsDefaultPort: true } ? u : null;
    }

    // The host for display: trailing dots removed, a leading www. removed, capped at 60 characters.
    public static string GetHostKey(Uri c)
    {
        var h = c.IdnHost.TrimEnd('.');
        if (h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && h.Length > 4) h = h[4..];
        // Longer hosts are cut at 60 characters, with no marker.
        return h.Length <= 60 ? h : h[..60];
    }
}
