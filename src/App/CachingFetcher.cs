using System.Text;
using UrlPolicy = Catalog.UrlPolicy;

namespace App;

internal sealed class CachingFetcher : IDisposable
{
    private static readonly TimeSpan Fresh = TimeSpan.FromHours(24);

    public const long CacheCapBytes = 200L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string _dir;
    private readonly Func<DateTime> _now;

    public CachingFetcher(string cacheDir, HttpMessageHandler? handler = null,
        Func<DateTime>? now = null)
    {
        _dir = cacheDir;
        _now = now ?? (() => DateTime.UtcNow);
        HttpMessageHandler effectiveHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
        };
        _http = new HttpClient(effectiveHandler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private const bool ForceOffline =
#if VIBE_OFFLINE
        true
#else
        false
#endif
        ;

    public static string DefaultUserAgent() =>
        global::Licensing.AppConfig.CombinePath(new[] { Resources.Strings.aA() });

    public async Task<(CachedResponse Reply, string Mode)> FetchAsync(string url, string userAgent)
    {
        string key = UrlPolicy.CacheKey(url, userAgent);
        (CachedResponse reply, DateTime stamp)? cached = await Task.Run(() => TryReadCache(key));
        if (cached is { } hit && _now() - hit.stamp < Fresh)
            return (hit.reply, Resources.Strings.Pd());
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            CachedResponse reply = await DownloadAsync(new Uri(url), userAgent, cts.Token);
            if (reply.Status == 200)
                await Task.Run(() => WriteCache(key, reply));
            return (reply, Resources.Strings.PE());
        }
        catch (Exception ex)
        {
            if (cached is { } stale)
                return (stale.reply, Resources.Strings.Pe());
            return (new CachedResponse(502, Resources.Strings.Ko(),
                    Encoding.UTF8.GetBytes(Resources.Strings.PF() + ex.GetType().Name)),
                Resources.Strings.Hx());
        }
    }

    private async Task<CachedResponse> DownloadAsync(Uri uri, string userAgent, CancellationToken ct)
    {
        for (int redirects = 0; redirects <= 5; redirects++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (userAgent.Length > 0)
                req.Headers.TryAddWithoutValidation(Resources.Strings.Pb(), userAgent);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            int code = (int)resp.StatusCode;
            bool isRedirect = code is 301 or 302 or 303 or 307 or 308;
            if (isRedirect)
            {
                Uri? location = resp.Headers.Location;
                var target = location == null ? null : (location.IsAbsoluteUri ? location : new Uri(uri, location));
                if (target == null || !UrlPolicy.MayRedirectTo(target))
                    throw new InvalidOperationException(Resources.Strings.PC());
                uri = target;
                continue;
            }
            long? length = resp.Content.Headers.ContentLength;
            if (length.HasValue && length.Value > 20L * 1024 * 1024)
                throw new InvalidOperationException(Resources.Strings.Pc());
            await using var body = await resp.Content.ReadAsStreamAsync(ct);
            using var buffered = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                buffered.Write(buffer, 0, read);
                if (buffered.Length > 20L * 1024 * 1024)
                    throw new InvalidOperationException(Resources.Strings.Pc());
            }
            string contentType = resp.Content.Headers.ContentType?.ToString() ?? Resources.Strings.jX();
            return new CachedResponse(code, contentType, buffered.ToArray());
        }
        throw new InvalidOperationException(Resources.Strings.PD());
    }

    private (CachedResponse reply, DateTime stamp)? TryReadCache(string key)
    {
        try
        {
            string bodyPath = Path.Combine(_dir, key + Resources.Strings.aa());
            string typePath = Path.Combine(_dir, key + Resources.Strings.aB());
            if (!File.Exists(bodyPath) || !File.Exists(typePath))
                return null;
            return (new CachedResponse(200, File.ReadAllText(typePath), File.ReadAllBytes(bodyPath)),
                File.GetLastWriteTimeUtc(bodyPath));
        }
        catch { return null; }
    }

    private void WriteCache(string key, CachedResponse reply)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            string tempPath = Path.Combine(_dir,
                key + Resources.Strings.ab() + Guid.NewGuid().ToString(Resources.Strings.aC()) + Resources.Strings.ac());
            File.WriteAllText(tempPath, reply.ContentType);
            File.Move(tempPath, Path.Combine(_dir, key + Resources.Strings.aB()), overwrite: true);
            File.WriteAllBytes(tempPath, reply.Body);
            File.Move(tempPath, Path.Combine(_dir, key + Resources.Strings.aa()), overwrite: true);
            TrimCache();
        }
        catch { }
    }

    private void TrimCache()
    {
        List<FileInfo> files = new DirectoryInfo(_dir).GetFiles(Resources.Strings.aD())
            .OrderBy(file => file.LastWriteTimeUtc).ToList();
        long total = files.Sum(file => file.Length);
        foreach (FileInfo file in files)
        {
            if (total <= CacheCapBytes)
                break;
            total -= file.Length;
            try
            {
                file.Delete();
                File.Delete(Path.ChangeExtension(file.FullName, Resources.Strings.aB()));
            }
            catch { }
        }
    }

    public void Dispose() => _http.Dispose();
}
