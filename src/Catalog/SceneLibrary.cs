using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App;
using Licensing;
using Resources;

namespace Catalog;

// Finds, installs and remembers background programs.
//
// Built-in programs ship in the app folder and cannot be changed or removed. Programs
// the user adds go in the writable custom folder, each in its own sub-folder, and are
// tracked in a small store next to them.
internal sealed class SceneLibrary {
    /// <summary>
    /// 200 MiB, which is 209,715,200 bytes.
    /// </summary>
    public const long SizeLimit = 200L * 1024 * 1024;
    public const int FileLimit = 5000;
    public const int RecentLimit = 24;
    public const int PackageFileLimit = 50000;
    public const string DefaultId = "cozy-library";
    public const string StillPage = "still.html";
    public const string CompanyPrefix = "company--";
    /// <summary>
    /// Static, so it serialises imports across every library in the process. Take it before _gate,
    /// never after, as ImportFromUrl and ImportFromPackage both do, or two threads can deadlock.
    /// </summary>
    static readonly object ImportGate = new();
    private sealed class StoreData {
        [JsonPropertyName("selected")] public string? Selected { get; set; }
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("scenes")] public List<StoredScene> Scenes { get; set; } = new();
        [JsonPropertyName("recent")] public List<string> Recent { get; set; } = new();
        [JsonPropertyName("pendingClear")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public List<string> PendingClear { get; set; } = new();
    }
    private sealed class StoredScene {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>
        /// A stored record without "entry" reads as the entry page, and one without "added" gets
        /// the time it was loaded.
        /// </summary>
        [JsonPropertyName("entry")] public string Entry { get; set; } = Strings.EntryPage();
        [JsonPropertyName("added")] public DateTime Added { get; set; } = DateTime.UtcNow;
        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Url { get; set; }
        [JsonPropertyName("host")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Host { get; set; }
    }
    // Reads the built-in catalogue.
    private sealed class CatalogFile {
        [JsonPropertyName("scenes")] public List<CatalogScene> Scenes { get; set; } = new();
    }
    private sealed class CatalogScene {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("thumbnail")] public string? Thumbnail { get; set; }
        /// <summary>
        /// Kept as raw JSON so that a value of the wrong type cannot throw and discard the whole
        /// catalogue. Only a finite number of at least 1 is used; 0.5, NaN or a string give null.
        /// </summary>
        [JsonPropertyName("glimpseSpeed")] public JsonElement GlimpseSpeed { get; set; }
        [JsonPropertyName("glimpse")] public string? Glimpse { get; set; }
        [JsonPropertyName("description")] public JsonElement Description { get; set; }
        [JsonPropertyName("screenshots")] public JsonElement Screenshots { get; set; }
        [JsonPropertyName("options")] public JsonElement Options { get; set; }
        [JsonPropertyName("events")] public JsonElement Events { get; set; }
        [JsonPropertyName("calm")] public JsonElement Calm { get; set; }
        [JsonPropertyName("needsMouth")] public JsonElement NeedsMouth { get; set; }
        // Optional, per language.
        [JsonPropertyName("i18n")] public JsonElement I18n { get; set; }
    }

    private readonly string _builtInRoot, _customRoot;
    private readonly Action<string>? _log;
    private readonly List<SceneDefinition> _builtIn = new();
    // Versions this process has seen, keyed by scene id, so a check does not
    // read scene.json again every time the gallery builds.
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _bundledVersions = new();
    // Manifests, keyed by scene folder and entry folder.
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, PageConfig> _manifests = new();

    // The version of a scene's bundled copy, read from its scene.json. Null when the
    // scene is not built in or has no usable version. Cached, because the gallery
    // asks for every card on every refresh.
    long? BundledVersion(string id) {
        // Only found versions are cached, so a scene whose scene.json is missing or unreadable is
        // read again on every call.
        if (_bundledVersions.TryGetValue(id, out var ver)) return ver;
        var s = _builtIn.FirstOrDefault(x => x.Id == id);
        if (s == null) return null;
        // The file may carry a query string, so it is cut at '?' before taking the folder:
        // "forest/index.html?x=1" gives "forest".
        var folder = Path.GetDirectoryName(s.File.Split('?')[0]) ?? "";
        string? js;
        try { js = ContentResolver.ReadText(Path.Combine(_builtInRoot, folder, "scene.json")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or InvalidDataException
                                    or System.Security.Cryptography.CryptographicException)
        { js = null; }
        long? n = ArchiveCache.ParseSizeFromJson(js);
        if (n == null) return null;
        _bundledVersions[id] = n.Value;
        return n;
    }
    public string CustomRoot => _customRoot;
    readonly StoreData _store;
    public event Action? Changed;

    // The other things on disk a removal has to be refused for. Set this before any
    // scene can be removed.
    public Func<string>? InUse {
        set {
            if (Company != null) Company.InUse = value!;
            if (Catalog != null) Catalog.InUse = value!;
        }
    }

    // Companion stores, present when the caller asked for one.
    public SeatStore? Company { get; }
    public BundleStore? Catalog { get; }

    public SceneLibrary(string builtInRoot, string customRoot, string? storeRoot = null,
              Func<byte[][]>? keys = null, Action<string>? log = null) {
        _builtInRoot = builtInRoot;
        _customRoot = customRoot;
        _log = log;

        try {
            string builtCat = Path.Combine(builtInRoot, "scenes.json");
            if (File.Exists(builtCat)) {
                var cat = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(builtCat)) ?? new();
                foreach (CatalogScene e in cat.Scenes)
                    if (e.Id.Length > 0 && e.File.Length > 0) {
                        var found = new List<string>();
                        var lock_ = ManifestParser.ParseScene(e.Description, e.Screenshots, e.Options, e.Events, found, e.Calm);
                        if (found.Count > 0 && log != null)
                            log("background " + e.Id + ", " + string.Join("; ", found));
                        _builtIn.Add(new SceneDefinition(e.Id, e.Name, e.File, e.Thumbnail, false,
                                               ProfileSource.Bundled, null, null, false, null, lock_,
                                               e.NeedsMouth.ValueKind == JsonValueKind.True,
                                               Translations.FromJson(e.I18n), e.Glimpse, null,
                                               e.GlimpseSpeed.ValueKind == JsonValueKind.Number
                                                            && e.GlimpseSpeed.TryGetDouble(out var gs)
                                                            && double.IsFinite(gs) && gs >= 1 ? (double?)gs : null,
                                               null, false));
                    }
            }
        } catch (Exception e) when (e is IOException or JsonException) {
            // Callers treat an unreadable catalogue as 'no catalogue'.
        }

        // The store has to be loaded before hosts can be normalised. Save runs only if normalising
        // changed something.
        _store = LoadStore();
        if (NormaliseHosts()) Save();

        // Without a store root, Company and Catalog stay null, and every use below checks for
        // that.
        if (storeRoot != null) {
            Company = new SeatStore(Path.Combine(storeRoot, "company"), keys, log);
            Catalog = new BundleStore(Path.Combine(storeRoot, "catalog"), () => BuiltInIds(),
                             keys, log, BundledVersion);
            Company.Changed += () => Changed?.Invoke();
            Catalog.Changed += () => Changed?.Invoke();
        }

        try {
            if (Directory.Exists(customRoot))
                foreach (string stale in Directory.EnumerateDirectories(customRoot, Strings.StaleFolderPattern())) {
                    // A folder that cannot be deleted is skipped so the others still go. An access
                    // error, though, ends the whole sweep through the outer catch.
                    try { Directory.Delete(stale, true); }
                    catch (IOException) {}
                }
        } catch (UnauthorizedAccessException) {
        }
    }

    // --- scenes ---------------------------------------------------------------

    readonly object _gate = new();

    // unknown properties are ignored so an older copy still reads a newer store.
    private StoreData LoadStore() {
        try {
            string p = Path.Combine(_customRoot, "scenes.json");
            if (File.Exists(p)) {
                var st = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(p));
                if (st != null) {
                    // Recent and Selected may still name removed ids. Readers filter those through
                    // Find.
                    st.Scenes.RemoveAll(RemoveBroken);   // ids that are not file names, bad URLs
                    return st;
                }
            }
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
            // A damaged store means no scenes.
        }
        return new StoreData();
    }

    private bool RemoveBroken(StoredScene s) {
        if (!IsValidSceneId(s.Id)) return true;
        // A web-address scene survives only if normalising its address gives back exactly the
        // stored string. It needs no folder, which is why this test comes before the folder check.
        if (s.Url != null) return HostNormalizer.ToUri(s.Url)?.AbsoluteUri != s.Url;
        return !Directory.Exists(Path.Combine(_customRoot, s.Id));
    }

    // True if anything was changed. A custom scene already on disk is given its own
    // address, so the store that follows records it rather than leaving the address
    // for a later run to assign.
    private bool NormaliseHosts() {
        var changed = false;
        var used = new HashSet<string>();
        foreach (StoredScene s in _store.Scenes.Where(s => s.Url == null)) {
            // A host is kept only if it is well formed and no earlier folder scene already claimed
            // it. Duplicates and bad values get a fresh host. Web-address scenes are left out and
            // never get one.
            if (s.Host != null && UrlPolicy.IsHostName(s.Host) && used.Add(s.Host)) continue;
            s.Host = UrlPolicy.CreateHostName();
            used.Add(s.Host);
            changed = true;
        }
        return changed;
    }

    private void Save() {
        try {
            Directory.CreateDirectory(_customRoot);
            string p = Path.Combine(_customRoot, "scenes.json");
            // Writing a temporary file and then moving it over the old one means an interrupted
            // write leaves the previous scenes.json whole. If the save fails, the in-memory store
            // stays as it is and the next Save writes it all again.
            string tmp = p + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_store, Json));
            File.Move(tmp, p, true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // Losing the list of added scenes is recoverable; losing the whole app is not.
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Lower-case letters, digits and dashes only, 1 to 80 characters, with no leading dash. With
    /// no dot or path separator, an id always names one folder directly under the custom root.
    /// </summary>
    public static bool IsValidSceneId(string id) =>
        id.Length > 0 && id.Length <= 80
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
        && id[0] != '-';

    // The built-in scenes first, then ones the user added, then the company's.
    public IReadOnlyList<SceneDefinition> All {
        get {
            lock (_gate) {
                var list = new List<SceneDefinition>();
                list.AddRange(BuiltInWithCompanion());
                list.AddRange(_store.Scenes.Select(UserScene));
                list.AddRange(CompanyScenes());
                return list.AsReadOnly();
            }
        }
    }

    // The scenes ordered for display: built-in, then the ones the user added,
    // then the company group, only if the organisation pinned one.
    public IReadOnlyList<SceneGroup> Groups {
        get {
            lock (_gate) {
                var groups = new List<SceneGroup> {
                    new(Strings.BuiltInGroup(), BuiltInWithCompanion()),
                    new(Strings.CustomGroup(), _store.Scenes.Select(UserScene).ToList()),
                };
                SceneGroup? company = CompanyGroup;
                if (company != null) groups.Add(company);
                return groups;
            }
        }
    }

    // Null when this organisation has pinned nothing.
    public SceneGroup? CompanyGroup {
        get {
            var mine = CompanyScenes();
            string? org = Company?.Org;
            // This is null when there is no organisation name, even if pinned scenes exist.
            return mine.Count == 0 || org == null ? null : new(org, mine);
        }
    }

    private SceneDefinition UserScene(StoredScene s) {
        string shown = s.Id + Strings.Separator() + s.Entry;
        SceneDefinition c = new(s.Id, s.Name, shown, null, true, ProfileSource.Custom, null, null, false, null, null,
                       false, null, null, s.Url, null, s.Host, false);
        if (s.Url != null) return c;
        PageConfig m = GetManifest(c);
        return c with { Info = m.BuildDetails(), NeedsNewerApp = m.NeedsNewerApp };
    }

    public PageConfig GetManifest(SceneDefinition scene, bool reread = false) {
        if (scene.Link != null || scene.StillOnly) return PageConfig.None;
        string origin = GetSceneFolder(scene);
        string folder = scene.File.Split('?')[0];
        folder = folder[(folder.LastIndexOf('/') + 1)..];
        string key = origin + Strings.ManifestKeyGlue() + folder;
        // reread skips the cache and replaces the held entry. Web-address and still-only scenes
        // get PageConfig.None, which is never cached.
        if (!reread && _manifests.TryGetValue(key, out PageConfig? held)) return held;
        return _manifests[key] = PageConfig.LoadFromFolder(origin, folder, m =>
            _log?.Invoke("background " + scene.Id + ", " + m), false);
    }

    // All manifests generated for one directory.
    private void DropManifests(string folder) {
        foreach (string key in _manifests.Keys)
            if (key.StartsWith(folder + Strings.ManifestKeyGlue(), StringComparison.OrdinalIgnoreCase))
                _manifests.TryRemove(key, out _);
    }

    // The scenes that came with the app, each replaced by the catalogue's copy where
    // there is one.
    private List<SceneDefinition> BuiltInWithCompanion() {
        var list = new List<SceneDefinition>(_builtIn.Count);
        foreach (SceneDefinition s in _builtIn) {
            SceneRecord? c = Catalog?.LookupScene(s.Id);
            if (c != null) {
                // Example: a built-in file "forest/index.html?mode=2" with catalogue copy forest
                // version 7 becomes the id, a separator, "7", a separator and the entry page, with
                // "?mode=2" kept. A still copy points at StillPage and drops the query string.
                int q = s.File.IndexOf('?');
                SceneDefinition n = s with {
                    File = c.Id + Strings.Separator() + c.Version + Strings.Separator()
                         + (c.Still ? StillPage : Strings.EntryPage())
                         + (q >= 0 && !c.Still ? s.File[q..] : ""),
                    Source = ProfileSource.Catalog,
                    LightingTip = c.LightingTip,
                    StillOnly = c.Still,
                    ThumbnailFile = ArchiveCache.FindThumbnail(c.Folder) ?? Path.Combine(c.Folder, Strings.CoverFile())
                };
                list.Add(n);
            } else list.Add(s);
        }
        return list;
    }

    private List<SceneDefinition> CompanyScenes() {
        if (Company == null) return new();
        // If the organisation name is missing, the scenes are tagged with an empty string.
        string org = Company.Org ?? "";
        return Company.GetScenes()
            .Select(b => new SceneDefinition(CompanyPrefix + b.Id,
                                    b.Name, b.Id + Strings.Separator() + b.Version + Strings.Separator()
                                    + (b.Still ? StillPage : Strings.EntryPage()), null, false,
                                    ProfileSource.Company, org, b.LightingTip, b.Still,
                                    ArchiveCache.FindThumbnail(b.Folder) ?? Path.Combine(b.Folder, Strings.CoverFile()),
                                    null, false, null, null, null, null, null, false))
            .ToList();
    }

    public SceneDefinition? FindScene(string id) {
        lock (_gate) return Find(id);
    }

    private SceneDefinition? Find(string id) =>
        BuiltInWithCompanion().FirstOrDefault(x => x.Id == id)
        ?? (_store.Scenes.FirstOrDefault(x => x.Id == id) is { } s ? UserScene(s) : null)
        ?? (id.StartsWith(CompanyPrefix) ? CompanyScenes().FirstOrDefault(x => x.Id == id) : null);

    // The folder that holds the scene's files. The file name keeps any query string,
    // so it is cut off first.
    public string GetSceneFolder(SceneDefinition scene) {
        string file = scene.File.Split('?')[0];
        // A file with no '/' lives at the root itself. A company or catalogue scene falls back to
        // the custom or built-in root when its store is absent.
        string sub = file.Contains('/') ? file[..file.LastIndexOf('/')] : "";
        string root = scene.Source switch {
            ProfileSource.Custom => _customRoot,
            ProfileSource.Company => Company?.Root ?? _customRoot,
            ProfileSource.Catalog => Catalog?.Root ?? _builtInRoot,
            _ => _builtInRoot
        };
        return Path.Combine(root, sub.Replace('/', Path.DirectorySeparatorChar));
    }

    // Whether the id and version at the start of the path are the copy this source
    // holds. A still picture serves only its still page.
    public bool HasVersion(ProfileSource source, string rest) {
        string[] p = rest.Split('/');
        if (p.Length < 3 || !long.TryParse(p[1], out long ver)) return false;
        string id = p[0];
        if (source == ProfileSource.Company) {
            return Company != null && Company.GetScenes().Any(b => b.Id == id && b.Version == ver
                                                           && (p[^1] == StillPage && p.Length == 3 || !b.Still));
        }
        if (source == ProfileSource.Catalog) {
            SceneRecord? c = Catalog?.LookupScene(id);
            return c != null && c.Version == ver && (p[^1] == StillPage && p.Length == 3 || !c.Still);
        }
        return false;
    }

    // Whether the folder the viewer sent is one this source holds, either through its
    // entry page or, for a thumbnail, through its still page.
    public bool HasStill(ProfileSource source, string rest) {
        string[] p = rest.Split('/');
        if (p.Length < 3) return false;
        string got = p[0] + Strings.Separator() + p[1] + Strings.Separator();
        if (HasVersion(source, got + Strings.EntryPage())) return true;
        // Reached only when the entry page does not match, in practice a still copy. Only a
        // three-segment path naming a known thumbnail file passes.
        return p.Length == 3 && ArchiveCache.ThumbnailNames.Contains(p[2]) && HasVersion(source, got + StillPage);
    }

    // Drops the catalogue copy of a built-in scene.
    public void WhenLoaded(SceneDefinition scene) {
        if (scene.Source != ProfileSource.Catalog) return;
        Catalog?.RemoveBundle(scene.Id);
    }

    public string Selected {
        get {
            lock (_gate) {
                string? id = _store.Selected;
                return id != null && Find(id) != null ? id
                    : Find(DefaultId) != null ? DefaultId : _builtIn.FirstOrDefault()?.Id ?? DefaultId;
            }
        }
    }

    public IReadOnlyList<string> Recent {
        get {
            lock (_gate) return _store.Recent.Where(id => Find(id) != null).ToArray();
        }
    }

    public void SelectScene(string id) {
        lock (_gate) {
            // An unknown id is ignored without error. A chosen id moves to the front, and the list
            // is cut to RecentLimit (24), so a 25th entry drops the oldest.
            if (Find(id) == null) return;
            _store.Selected = id;
            _store.Recent.RemoveAll(x => x == id);
            _store.Recent.Insert(0, id);
            if (_store.Recent.Count > RecentLimit) _store.Recent.RemoveRange(RecentLimit, _store.Recent.Count - RecentLimit);
            Save();
        }
    }

    // Puts a scene at the front of the recent list without choosing it.
    public void Touch(string id) {
        lock (_gate) {
            if (Find(id) == null) return;
            _store.Recent.RemoveAll(x => x == id);
            _store.Recent.Insert(0, id);
            if (_store.Recent.Count > RecentLimit) _store.Recent.RemoveRange(RecentLimit, _store.Recent.Count - RecentLimit);
            Save();
        }
    }

    // Built-in scenes are part of the app and cannot be renamed. User scenes can be.
    public string? RenameScene(string id, string name) {
        name = name.Trim();
        if (name.Length == 0) return Strings.NameEmpty();
        lock (_gate) {
            if (_builtIn.Any(x => x.Id == id)) return Strings.NameBuiltIn();
            if (id.StartsWith(CompanyPrefix)) return Strings.NameCompany();
            StoredScene? s = _store.Scenes.FirstOrDefault(x => x.Id == id);
            if (s == null) return Strings.SceneGone();
            // The name is trimmed, then cut to 60 characters. The method returns null on success,
            // otherwise a message.
            s.Name = name.Length > 60 ? name[..60] : name;
            Save();
            return null;
        }
    }

    // Removes a scene that can be removed. Built-in scenes cannot be.
    // User scenes are entirely their own folders, so delete the folder.
    public string? RemoveScene(string id, string currentId) {
        string? error = RemoveScene(id, currentId, out string? orphan);
        // Raised after the private overload has released _gate, and only when the removal
        // succeeded.
        if (error == null && orphan != null) CustomRemoved?.Invoke(orphan);
        return error;
    }

    // Raised with the address of a removed scene that had no folder of its own.
    public event Action<string>? CustomRemoved;

    // Addresses removed without a folder of their own, still awaiting their clear,
    // oldest first.
    public IReadOnlyList<string> PendingClears {
        get {
            lock (_gate) return Array.AsReadOnly(_store.PendingClear.ToArray());
        }
    }

    public void AcknowledgePendingClear(string host) {
        lock (_gate) if (_store.PendingClear.Remove(host)) Save();
    }

    private string? RemoveScene(string id, string currentId, out string? orphan) {
        orphan = null;
        lock (_gate) {
            if (_builtIn.Any(x => x.Id == id)) return Strings.RemoveBuiltIn();
            if (id.StartsWith(CompanyPrefix)) return Strings.RemoveCompany();
            StoredScene? s = _store.Scenes.FirstOrDefault(x => x.Id == id);
            if (s == null) return Strings.SceneGone();
            // The scene on screen cannot be removed.
            if (id == currentId) return Strings.RemoveCurrent();
            DropManifests(Path.Combine(_customRoot, id));
            try {
                string folder = Path.Combine(_customRoot, id);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // If the folder cannot be deleted, the store is left unchanged, though the cached
                // manifests are already gone and will be reread.
                return Strings.RemoveLocked();
            }
            if (s.Url == null && s.Host != null) {
                orphan = s.Host;
                // Only folder scenes queue their host. It is queued once and stays queued until
                // AcknowledgePendingClear.
                if (!_store.PendingClear.Contains(s.Host)) _store.PendingClear.Add(s.Host);
            }
            _store.Scenes.Remove(s);
            _store.Recent.RemoveAll(x => x == id);
            if (_store.Selected == id) _store.Selected = null;
            Save();
            return null;
        }
    }

    // A free id and display name for a new scene, with a numeric suffix if needed.
    internal (string id, string name) ReserveFolderName(string folder) {
        lock (_gate) {
            string nm = ToSlug(folder);
            for (int n = 1;; n++) {
                string id = n == 1 ? nm : nm + "-" + n;
                string name = n == 1 ? folder : folder + " " + n;
                if (Find(id) == null
                    && !Directory.Exists(Path.Combine(_customRoot, id))
                    && !_store.Scenes.Any(x => x.Name == name)
                    && !_builtIn.Any(x => x.Name == name)) return (id, name);
            }
        }
    }

    internal string ReserveSceneName(string folder) {
        lock (_gate) {
            for (int n = 1;; n++) {
                string name = n == 1 ? folder : folder + " " + n;
                if (!_store.Scenes.Any(x => x.Name == name)
                    && !_builtIn.Any(x => x.Name == name)) return name;
            }
        }
    }

    // The lower-cased ASCII words of a file, folder or character name, with
    // accents removed and anything that is not a letter or digit turned into a
    // dash. Falls back to 'page' rather than an empty string so a name made only of
    // other scripts still yields a usable folder name.
    public static string ToSlug(string s) {
        var b = new StringBuilder();
        foreach (char raw in s.Normalize(NormalizationForm.FormD)) {
            char c = char.ToLowerInvariant(raw);
            bool letter = c is >= 'a' and <= 'z' || c is >= '0' and <= '9';
            if (letter) b.Append(c);
            else if (b.Length > 0 && b[^1] != '-' && char.GetUnicodeCategory(raw) != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append('-');
        }
        string t = b.ToString().Trim('-');
        if (t.Length > 40) t = t[..40].TrimEnd('-');
        return t.Length == 0 ? "page" : t;
    }

    internal void AddScene(string id, string name, string entry) {
        lock (_gate) {
            _store.Scenes.Add(new StoredScene { Id = id, Name = name, Entry = entry, Host = UrlPolicy.CreateHostName() });
            _store.Recent.RemoveAll(x => x == id);
            _store.Recent.Insert(0, id);
            if (_store.Recent.Count > RecentLimit) _store.Recent.RemoveRange(RecentLimit, _store.Recent.Count - RecentLimit);
            Save();
        }
    }

    // Adds a web address as a scene. The same address added twice is one scene.
    public (SceneDefinition?, ContentSecurity) ImportFromUrl(string uri) {
        if (HostNormalizer.ToUri(uri) is not {} url) return (null, ContentSecurity.NotHttps);
        if (HostAllowlist.IsMachineBlocked(url)) return (null, ContentSecurity.Blocked);
        // Only an exact match of the normalised address counts as the same scene.
        lock (ImportGate) lock (_gate) {
            if (_store.Scenes.FirstOrDefault(x => x.Url == url.AbsoluteUri) is { } same)
                return (UserScene(same), ContentSecurity.None);
            (string id, string name) = ReserveFolderName(HostNormalizer.GetHostKey(url));
            _store.Scenes.Add(new StoredScene { Id = id, Name = name, Url = url.AbsoluteUri });
            _store.Recent.RemoveAll(x => x == id);
            _store.Recent.Insert(0, id);
            if (_store.Recent.Count > RecentLimit) _store.Recent.RemoveRange(RecentLimit, _store.Recent.Count - RecentLimit);
            Save();
            return (Find(id), ContentSecurity.None);
        }
    }

    // Copies a scene package into the custom folder and adds it.
    public (SceneDefinition?, FileIssue) ImportFromPackage(string path) {
        lock (ImportGate) {
            (string name, FileIssue issue) = SceneFiles.CopyPackage(this, path, out string id, out string entry);
            if (issue != FileIssue.None) return (null, issue);
            AddScene(id, name, entry);
            return (FindScene(id), FileIssue.None);
        }
    }

    private ISet<string> BuiltInIds() => _builtIn.Select(x => x.Id).ToHashSet();
}
