using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Licensing;

namespace Catalog;

/// <summary>
/// Scene packages from a signed feed, unpacked under <see cref="Root"/> as id/version. The feed
/// last accepted is kept beside them and verified again when read, so a changed file on disk
/// is ignored.
/// </summary>
internal abstract class PackageStore
{
    private readonly Func<byte[][]>? _keys;
    protected readonly Action<string>? Log;
    private readonly string _prefix;
    private readonly bool _company;
    private readonly object _gate = new();
    private SignedCatalog? _feed;
    private Func<string>? _inUse;

    protected PackageStore(string root, Func<byte[][]>? keys, Action<string>? log, string prefix, bool company)
    {
        Root = root;
        _keys = keys;
        Log = log;
        _prefix = prefix;
        _company = company;
        _feed = Parse(ArchiveCache.ReadFileOrNull(FeedFile));
    }

    public string Root { get; }

    /// <summary>The id of the scene on screen, whose files are never removed.</summary>
    public Func<string> InUse { set => _inUse = value; }

    public event Action? Changed;

    private string FeedFile => Path.Combine(Root, "feed.json");

    /// <summary>The id the library gives a scene of this store.</summary>
    protected virtual string LibraryId(string id) => id;

    private SignedCatalog? Parse(string? body) =>
        body == null ? null : CatalogCodec.ParseCatalog(body, _prefix, _company, _keys?.Invoke() ?? AppConfig.LoadKeyBlobs().ToArray());

    protected SignedCatalog? Feed { get { lock (_gate) return _feed; } }

    /// <summary>A scene is shown as a still picture unless both the feed and the scene allow its code.</summary>
    private SceneRecord Record(SignedCatalog feed, SceneEntry e) =>
        new(e.Id, e.Name, e.Version, !(e.Code && feed.Code != false), e.LightingTip, Folder(e.Id, e.Version));

    private string Folder(string id, long version) => Path.Combine(Root, id, version.ToString(CultureInfo.InvariantCulture));

    /// <summary>The scenes of the accepted feed whose package is on disk.</summary>
    protected IEnumerable<SceneRecord> Installed() =>
        Feed is { } feed
            ? feed.Scenes.Select(e => Record(feed, e)).Where(r => ArchiveCache.IsValidEntry(r.Folder)).ToList()
            : [];

    protected static HttpRequestMessage Get(string url, string? seat)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (seat != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", seat);
        request.Headers.TryAddWithoutValidation("X-VCB-Build", App.UpdateFeed.Own);
        return request;
    }

    /// <summary>
    /// Accepts a fetched feed: verifies it, refuses one older than the feed held, downloads and
    /// unpacks every package not yet on disk, and removes the scenes the feed no longer lists.
    /// False when the feed is refused.
    /// </summary>
    protected async Task<bool> ApplyAsync(string body, HttpClient http, string? seat, Func<SceneEntry, string> packageUrl,
        Func<SceneEntry, bool> wanted, Func<SceneEntry, long?> minVersion, CancellationToken ct)
    {
        var feed = Parse(body);
        if (feed == null) { Log?.Invoke("feed refused: signature or shape"); return false; }
        if (Feed is { } held && feed.Issued < held.Issued) { Log?.Invoke("feed refused: older than the one held"); return false; }
        var scenes = feed.Scenes.Where(wanted).ToList();
        feed = feed with { Scenes = scenes };
        foreach (var e in scenes)
        {
            var target = Folder(e.Id, e.Version);
            if (ArchiveCache.IsValidEntry(target)) continue;
            var (url, trusted) = ArchiveCache.ResolveDownloadUrl(e, packageUrl(e));
            var tmp = Path.Combine(Root, ".download", Guid.NewGuid().ToString("N") + ".zip");
            using var request = Get(url, trusted ? seat : null);
            var failed = await ArchiveCache.DownloadFileAsync(http, request, e, tmp, false, ct).ConfigureAwait(false)
                ?? ArchiveCache.InstallArchive(tmp, Path.Combine(Root, ".stage"), target, _company ? null : e.Id, minVersion(e));
            ArchiveCache.DeleteFileQuietly(tmp);
            if (failed != null) Log?.Invoke("package " + e.Id + " refused: " + failed);
        }
        lock (_gate) _feed = feed;
        ArchiveCache.WriteFileAtomic(FeedFile, body);
        Prune(scenes.ToDictionary(e => e.Id, e => e.Version));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Removes every unpacked scene and version not in <paramref name="keep"/>, except the one on screen.</summary>
    protected void Prune(IReadOnlyDictionary<string, long> keep)
    {
        if (!Directory.Exists(Root)) return;
        string? busy = _inUse?.Invoke();
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            var id = Path.GetFileName(dir);
            if (id.StartsWith('.')) { ArchiveCache.DeleteDirectoryQuietly(dir); continue; }
            if (busy != null && LibraryId(id) == busy) continue;
            if (!keep.TryGetValue(id, out var version)) { ArchiveCache.DeleteDirectoryQuietly(dir); continue; }
            foreach (var old in Directory.EnumerateDirectories(dir))
                if (Path.GetFileName(old) != version.ToString(CultureInfo.InvariantCulture)) ArchiveCache.DeleteDirectoryQuietly(old);
        }
    }

    /// <summary>Forgets the feed and removes every scene of this store.</summary>
    protected void Clear()
    {
        lock (_gate) _feed = null;
        ArchiveCache.DeleteFileQuietly(FeedFile);
        Prune(new Dictionary<string, long>());
        Changed?.Invoke();
    }
}

/// <summary>The scenes an organisation pins for its seats.</summary>
internal sealed class SeatStore(string root, Func<byte[][]>? keys, Action<string>? log)
    : PackageStore(root, keys, log, Licensing.Resources.Messages.Gb(), true)
{
    public enum SeatResult { Accepted, Removed, Failed }

    public string? Org => Feed?.Org;

    protected override string LibraryId(string id) => SceneLibrary.CompanyPrefix + id;

    public IEnumerable<SceneRecord> GetScenes() => Installed();

    /// <summary>Fetches the organisation's feed for this seat; a 403 means the seat was removed.</summary>
    public async Task<SeatResult> CheckSeat(string seat, HttpMessageHandler handler, string baseUrl, CancellationToken ct)
    {
        using var http = ArchiveCache.CreateHttpClient(handler, ArchiveCache.ZipTimeout);
        try
        {
            using var request = Get(baseUrl + "/company", seat);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Forbidden) { Clear(); return SeatResult.Removed; }
            if (response.StatusCode != HttpStatusCode.OK) { Log?.Invoke("company feed: " + (int)response.StatusCode); return SeatResult.Failed; }
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return await ApplyAsync(body, http, seat,
                e => baseUrl + "/" + Licensing.Resources.Messages.iF() + "/" + Licensing.Resources.Messages.ke() + "/scenes/" + e.Id + "/package.zip",
                _ => true, _ => null, ct).ConfigureAwait(false) ? SeatResult.Accepted : SeatResult.Failed;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log?.Invoke("company feed: " + ex.GetType().Name);
            return SeatResult.Failed;
        }
    }
}

/// <summary>Newer copies of the built-in scenes from the catalogue feed.</summary>
internal sealed class BundleStore(string root, Func<ISet<string>> builtInIds, Func<byte[][]>? keys, Action<string>? log, Func<string, long?> bundledVersion)
    : PackageStore(root, keys, log, Licensing.Resources.Messages.fu(), false)
{
    public enum UpdateResult { Updated, Unchanged, Failed }

    private string EtagFile => Path.Combine(Root, "feed.etag");

    public SceneRecord? LookupScene(string id) => Installed().FirstOrDefault(r => r.Id == id);

    /// <summary>Drops the catalogue copy of a scene, so the bundled copy shows again.</summary>
    public void RemoveBundle(string id) =>
        Prune(Installed().Where(r => r.Id != id).ToDictionary(r => r.Id, r => r.Version));

    public async Task<UpdateResult> FetchUpdate(HttpMessageHandler handler, string baseUrl, string channel, CancellationToken ct)
    {
        using var http = ArchiveCache.CreateHttpClient(handler, ArchiveCache.ZipTimeout);
        try
        {
            using var request = Get(baseUrl + "/catalog?channel=" + Uri.EscapeDataString(channel), null);
            if (ArchiveCache.ReadFileOrNull(EtagFile) is { Length: > 0 } etag && Feed != null)
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified) return UpdateResult.Unchanged;
            if (response.StatusCode != HttpStatusCode.OK) { Log?.Invoke("catalogue feed: " + (int)response.StatusCode); return UpdateResult.Failed; }
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var ids = builtInIds();
            if (!await ApplyAsync(body, http, null,
                    e => baseUrl + "/" + Licensing.Resources.Messages.iF() + "/scenes/" + e.Id + "/package.zip",
                    e => ids.Contains(e.Id), e => bundledVersion(e.Id), ct).ConfigureAwait(false))
                return UpdateResult.Failed;
            if (response.Headers.ETag is { } tag) ArchiveCache.WriteFileAtomic(EtagFile, tag.ToString());
            return UpdateResult.Updated;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log?.Invoke("catalogue feed: " + ex.GetType().Name);
            return UpdateResult.Failed;
        }
    }
}
