using System.Globalization;

namespace Catalog;

// Stamping an address with a mark and a load-start timestamp, kept apart from WebView2.
internal static class CacheBuster
{
    // Added to the current time to give the lead timestamp.
    public const int LeadMs = 250;

    /// <summary>
    /// For example, 1000 becomes 1250.
    /// </summary>
    public static long ToLeadUnixMs(DateTimeOffset c)
        => c.ToUnixTimeMilliseconds() + LeadMs;

    // Appends the mark and the timestamp to the query, dropping any earlier ones so marking never
    // doubles.
    public static string BuildQuery(string c, string d, long e)
    {
        // Earlier parameters named CacheMark.Key or "h" are dropped by exact, case-sensitive
        // name. Others keep their order.
        var kept = c.Split('&', StringSplitOptions.RemoveEmptyEntries).Where(p => p.Split('=')[0] != CacheMark.Key && p.Split('=')[0] != "h");
        return string.Join('&', kept
            .Append($"v={Uri.EscapeDataString(d)}")
            .Append("h=" + e.ToString(CultureInfo.InvariantCulture)));
    }

    // The address with the mark and the timestamp applied to its query.
    public static string AppendCacheBuster(string c, string d, long e)
    {
        // A fragment is kept aside and goes back at the end: "a#f" becomes "a?v=m&h=1250#f".
        var f = c.IndexOf('#');
        var fragment = f >= 0 ? c[f..] : "";
        if (f >= 0) c = c[..f];
        var q = c.IndexOf('?');
        // An address with no query gains one: "a" with mark "m" and 1250 becomes "a?v=m&h=1250".
        return (q >= 0 ? c[..q] : c) + '?' + BuildQuery(q >= 0 ? c[(q + 1)..] : "", d, e) + fragment;
    }
}
