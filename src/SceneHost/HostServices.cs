using System.Net;
using App2;
using Catalog;
using Microsoft.Web.WebView2.Core;

namespace SceneHost;

/// <summary>
/// Decides what to do when a page reports lost graphics: reload it, unless it was reloaded for
/// that reason too often lately.
/// </summary>
internal sealed class GfxGate(Func<long> nowTicks)
{
    public enum GfxDecision { None, Reload, Limit }

    public const int MaxReloads = 3;
    public const long WindowMs = 10 * 60 * 1000;

    private readonly object _gate = new();
    private readonly HashSet<string> _lost = new(StringComparer.Ordinal);
    private readonly Queue<long> _reloads = new();

    /// <summary>Records a report; true when the decision should be (re)scheduled.</summary>
    public bool Report(string id, bool flag, bool schedule)
    {
        lock (_gate) _lost.Add(id);
        return schedule;
    }

    /// <summary>The page got its graphics back; true when that report was open.</summary>
    public bool Release(string id)
    {
        lock (_gate) return _lost.Remove(id);
    }

    public GfxDecision Decide(bool active)
    {
        lock (_gate)
        {
            if (!active || _lost.Count == 0) return GfxDecision.None;
            long now = nowTicks();
            while (_reloads.Count > 0 && now - _reloads.Peek() > WindowMs) _reloads.Dequeue();
            _lost.Clear();
            if (_reloads.Count >= MaxReloads) return GfxDecision.Limit;
            _reloads.Enqueue(now);
            return GfxDecision.Reload;
        }
    }

    /// <summary>A new page: its reports start afresh.</summary>
    public void Reset()
    {
        lock (_gate) _lost.Clear();
    }
}

/// <summary>One page load's use of the program cache: the cached programs are handed out once a load.</summary>
internal sealed class SceneSession(ProgramCache cache)
{
    private int _replayed;

    public ProgramCache Cache => cache;

    /// <summary>A new page load starts.</summary>
    public void Start() => Volatile.Write(ref _replayed, 0);

    /// <summary>The cached programs of scenes still installed at their version; empty after the first call of a load.</summary>
    public IReadOnlyList<CacheEntry> BeginReplay(Func<string, long?> installed)
    {
        if (Interlocked.Exchange(ref _replayed, 1) == 1) return [];
        cache.RemoveUninstalled(installed);
        return cache.Entries;
    }
}

/// <summary>The content type of a scene file, from the host's table.</summary>
internal static class PackFormat
{
    public static string MimeTypeOf(string path) =>
        SceneHost2.Mime.TryGetValue(Path.GetExtension(path), out var mime) ? mime : "application/octet-stream";
}

/// <summary>Answers web-view requests from scene files on disk or in a pack.</summary>
internal static class ResourceBridge
{
    /// <summary>Serves a request for <paramref name="host"/> from <paramref name="root"/>; false when the request is for another host.</summary>
    public static bool Serve(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs args, string url, string host, string root, string headers)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) return false;
        var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(top, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase) || !ContentResolver.Exists(full) || Directory.Exists(full))
        {
            args.Response = env.CreateWebResourceResponse(null, (int)HttpStatusCode.NotFound, "Not Found", "");
            return true;
        }
        return Serve(env, args, ContentResolver.OpenRead(full), PackFormat.MimeTypeOf(full), headers);
    }

    public static bool Serve(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs args, Stream stream, string mime, string headers)
    {
        args.Response = env.CreateWebResourceResponse(stream, (int)HttpStatusCode.OK, "OK", "Content-Type: " + mime + (headers.Length > 0 ? "\r\n" + headers : ""));
        return true;
    }
}
