using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App2;

/// <summary>
/// A store of shader programs read from the page, kept in one JSON file.
/// </summary>
internal sealed partial class ProgramCache {
  /// <summary>
  /// <para>
  /// Entry cap. The oldest entries are dropped first.
  /// </para>
  /// </summary>
  public const int MaxEntries = 32;

  /// <summary>
  /// <para>
  /// Total cap on the stored sources. The oldest entries are dropped first.
  /// </para>
  /// </summary>
  public const int MaxBytes = 4 << 20;

  /// <summary>
  /// <para>
  /// Per-fragment-source size bound.
  /// </para>
  /// </summary>
  public const int MaxFsBytes = 256 << 10;

  /// <summary>
  /// <para>
  /// Per-vertex-source size bound.
  /// </para>
  /// </summary>
  public const int MaxVsBytes = 64 << 10;

  /// <summary>
  /// <para>
  /// Cap on the extension list.
  /// </para>
  /// </summary>
  public const int MaxExtensions = 48;

  /// <summary>
  /// <para>
  /// The most programs one read reports back.
  /// </para>
  /// </summary>
  public const int MaxProgramsPerRead = 16;

  /// <summary>
  /// <para>
  /// A program whose link returned as fast as that did not run its driver build.
  /// </para>
  /// </summary>
  public const int SavedUnderMs = 100;

  /// <summary>
  /// <para>
  /// Failing runs an entry is allowed before the store gives it up.
  /// </para>
  /// </summary>
  public const int MaxTries = 3;

  /// <summary>
  /// <para>The most entries one file is allowed to read back as.</para>
  /// </summary>
  public const int MaxFileEntries = 256;

  private readonly string _path;

  /// <summary>
  /// <para>
  /// The verified entries, read once.
  /// </para>
  /// </summary>
  private List<CacheEntry>? _entries;

  /// <summary>
  /// <para>
  /// The script that collects the page's programs from the window and its frames.
  /// </para>
  /// </summary>
  public const string ReadScript =
    "(() => { const programs = []; const take = (w) => { try { if (typeof w.__vcbSlowPrograms === 'function') programs.push(...w.__vcbSlowPrograms()); } catch { } }; take(window); for (let i = 0; i < window.frames.length; i++) { try { take(window.frames[i]); } catch { } } return { at: location.href, programs }; })()";

  /// <summary>
  /// The whole string must match. \z rather than $ also rejects a trailing newline.
  /// </summary>
  [GeneratedRegex(@"\A[A-Za-z0-9_]{1,64}\z")]
  private static partial Regex SafeTextRegex();

  /// <summary>
  /// Matches Convert.ToHexStringLower output, so uppercase hex fails.
  /// </summary>
  [GeneratedRegex(@"\A[0-9a-f]{64}\z")]
  private static partial Regex Sha256HexRegex();

  private readonly object _gate = new();

  /// <param name="path">The file.</param>
  public ProgramCache(string path) =>
    _path = path;

  /// <summary>
  /// <para>
  /// The entries not given up, oldest first. Not a live view.
  /// </para>
  /// </summary>
  public IReadOnlyList<CacheEntry> Entries {
    get {
      lock (_gate) {
        var r = new List<CacheEntry>();
        // Copied under the lock so later adds or removals never show through the returned list.
        r.AddRange(Load().Where(e => !e.GivenUp));
        return r.AsReadOnly();
      }
    }
  }

  /// <summary>
  /// <para>
  /// The entries that have been given up.
  /// </para>
  /// </summary>
  public IReadOnlyList<CacheEntry> GivenUp {
    get {
      lock (_gate) {
        var r = new List<CacheEntry>();
        r.AddRange(Load().Where(e => e.GivenUp));
        return r.AsReadOnly();
      }
    }
  }

  /// <summary>
  /// <para>
  /// The SHA-256 a shader is stored under, hex. Every field is length-prefixed.
  /// </para>
  /// </summary>
  /// <param name="scene">The declared scene id.</param>
  /// <param name="version">The draw version.</param>
  /// <param name="extensions">The extension list, in link order.</param>
  /// <param name="vertex">The vertex source.</param>
  /// <param name="fragment">The fragment source.</param>
  /// <returns>The key, lowercase hex.</returns>
  public static string ComputeKey(string scene, long version, IReadOnlyList<string> extensions, string vertex, string fragment) {
    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    // The field order is part of the key. Changing it changes every key, and every stored live
    // entry then fails validation and is dropped on the next load.
    Append(scene);
    Append(version.ToString(System.Globalization.CultureInfo.InvariantCulture));
    // The count goes in before the list so extension tokens can never be read as source tokens.
    Append(extensions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
    foreach (string extension in extensions) {
      Append(extension);
    }

    Append(vertex);
    Append(fragment);
    return Convert.ToHexStringLower(hash.GetHashAndReset());

    void Append(string token) {
      byte[] bytes = Encoding.UTF8.GetBytes(token);
      // Each token is preceded by its 4-byte length in machine byte order, so ("ab","c") and
      // ("a","bc") hash differently.
      hash.AppendData(BitConverter.GetBytes(bytes.Length));
      hash.AppendData(bytes);
    }
  }

  /// <summary>
  /// <para>
  /// Whether the two sources are non-empty and fit the bounds.
  /// </para>
  /// </summary>
  /// <param name="vs">The vertex source.</param>
  /// <param name="fs">The fragment source.</param>
  private static bool IsWithinBounds(string vs, string fs) =>
    !string.IsNullOrEmpty(vs) && !string.IsNullOrEmpty(fs) && Encoding.UTF8.GetByteCount(vs) <= MaxVsBytes && !(Encoding.UTF8.GetByteCount(fs) > MaxFsBytes);

  /// <summary>
  /// <para>Whether a list is one this store will carry.</para>
  /// </summary>
  /// <param name="extensions">The list.</param>
  private static bool AreExtensionsValid(IReadOnlyList<string>? extensions) =>
    extensions is not null && extensions.Count <= MaxExtensions && extensions.All(x => x != null && SafeTextRegex().IsMatch(x));

  /// <summary>
  /// <para>
  /// Whether a context-attribute set names a known power preference, or none.
  /// </para>
  /// </summary>
  /// <param name="attrs">The attribute block; null where the page had none.</param>
  private static bool AreAttributesValid(ContextAttributes? attrs) {
    string? preference = attrs?.PowerPreference;
    bool valid;
    // A null preference passes, whether the block is missing or only its preference is.
    if (preference == null || preference == "default" || preference == "high-performance" || preference == "low-power") {
      valid = true;
    } else {
      valid = false;
    }
    return valid;
  }

  /// <summary>
  /// <para>
  /// Parses the result of <see cref="ReadScript"/>: every program whose shape
  /// checks out, in the order the read listed them, up to
  /// <see cref="MaxProgramsPerRead"/>. A result for another page yields nothing.
  /// </para>
  /// </summary>
  /// <param name="json">The value JSON.</param>
  /// <param name="at">The page the read was made on.</param>
  /// <returns>The programs.</returns>
  public static List<ProgramSpec> ParsePrograms(string json, string at) {
    List<ProgramSpec> r = new List<ProgramSpec>();
    if (string.IsNullOrEmpty(json)) {
      return r;
    }

    try {
      using JsonDocument doc = JsonDocument.Parse(json);
      JsonElement root = doc.RootElement;
      // A reply whose href differs from the expected page yields nothing, so programs from a page
      // that navigated away are never stored under this scene.
      if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("at", out JsonElement pageAt) || pageAt.ValueKind != JsonValueKind.String || pageAt.GetString() != at || !root.TryGetProperty("programs", out JsonElement programs) || programs.ValueKind != JsonValueKind.Array) {
        return r;
      }

      foreach (JsonElement p in programs.EnumerateArray()) {
        // Only accepted programs count toward the cap, so rejected ones do not use up any of the
        // 16 slots.
        if (r.Count == MaxProgramsPerRead) {
          break;
        }

        ProgramSpec? e = ParseProgram(p);
        if (e is not null) {
          r.Add(e);
        }
      }
    } catch (System.Text.Json.JsonException) {
    }

    // Parse reads the whole text before any program is added, so malformed JSON returns an empty
    // list, not a partial one.
    return r;
  }

  /// <summary>
  /// <para>
  /// One program, or null.
  /// </para>
  /// </summary>
  /// <param name="e">The element.</param>
  private static ProgramSpec? ParseProgram(JsonElement e) {
    if (e.ValueKind != JsonValueKind.Object) {
      return null;
    }

    if (!e.TryGetProperty("vs", out JsonElement vsE) || vsE.ValueKind != JsonValueKind.String
      || !e.TryGetProperty("fs", out JsonElement fsE) || fsE.ValueKind != JsonValueKind.String) {
      return null;
    }

    string vs = vsE.GetString()!;
    string fs = fsE.GetString()!;
    if (!IsWithinBounds(vs, fs)) {
      return null;
    }

    if (!e.TryGetProperty("gl2", out JsonElement gl2E) || gl2E.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) {
      return null;
    }

    // The length is checked before enumerating, so an oversized list is rejected without being
    // read.
    if (!e.TryGetProperty("ext", out JsonElement extE) || extE.ValueKind != JsonValueKind.Array || extE.GetArrayLength() > MaxExtensions) {
      return null;
    }

    List<string> ext = [];
    foreach (JsonElement x in extE.EnumerateArray()) {
      if (x.ValueKind != JsonValueKind.String) {
        return null;
      }

      ext.Add(x.GetString()!);
    }

    if (!AreExtensionsValid(ext)) {
      return null;
    }

    ContextAttributes? attrs = null;
    // A missing and a null attrs both mean no block. Any other non-object rejects the program.
    if (e.TryGetProperty("attrs", out JsonElement attrE) && attrE.ValueKind != JsonValueKind.Null) {
      if (attrE.ValueKind != JsonValueKind.Object) {
        return null;
      }

      bool bad = false;
      // A missing flag stays unset. A non-boolean sets bad, so the whole program is rejected
      // rather than the flag dropped.
      static bool? Tri(JsonElement o, string n, ref bool bad) {
        if (!o.TryGetProperty(n, out JsonElement v)) {
          return null;
        }

        if (v.ValueKind == JsonValueKind.True) {
          return true;
        }

        if (v.ValueKind == JsonValueKind.False) {
          return false;
        }

        bad = true;
        return null;
      }

      string? pp = null;
      if (attrE.TryGetProperty("powerPreference", out JsonElement ppJ)) {
        if (ppJ.ValueKind == JsonValueKind.String) {
          pp = ppJ.GetString();
        } else {
          bad = true;
        }
      }

      attrs = new() {
        Alpha = Tri(attrE, "alpha", ref bad),
        Antialias = Tri(attrE, "antialias", ref bad),
        Depth = Tri(attrE, "depth", ref bad),
        Stencil = Tri(attrE, "stencil", ref bad),
        PremultipliedAlpha = Tri(attrE, "premultipliedAlpha", ref bad),
        PreserveDrawingBuffer = Tri(attrE, "preserveDrawingBuffer", ref bad),
        Desynchronized = Tri(attrE, "desynchronized", ref bad),
        FailIfMajorPerformanceCaveat = Tri(attrE, "failIfMajorPerformanceCaveat", ref bad),
        PowerPreference = pp,
      };
      // Checked only after every flag has been read, since each Tri call can set bad.
      if (bad || !AreAttributesValid(attrs)) {
        return null;
      }
    }

    return new(gl2E.GetBoolean(), attrs, ext.ToArray(), vs, fs);
  }

  /// <summary>
  /// <para>
  /// Whether one entry is one this store keeps. A given-up entry must carry no
  /// sources, extensions or attributes and a well-formed key; any other must
  /// pass every bound and carry the key its contents hash to.
  /// </para>
  /// </summary>
  /// <param name="e">The entry.</param>
  private static bool IsValid(CacheEntry? e) {
    // Scene must be 1 to 128 chars, and the version must not be negative.
    if (e is null || e.Scene is not { Length: > 0 and <= 128 } || e.Version < 0 || e.Key is null) {
      return false;
    }

    // Sources are gone, so the key can only be format-checked here. The entry must be stripped
    // exactly as MarkGivenUp leaves it.
    if (e.Tries == MaxTries) {
      return e.VertexSource == "" && e.FragmentSource == ""
        && e.Extensions is { Length: 0 } && e.Attrs is null
        && Sha256HexRegex().IsMatch(e.Key);
    }

    // Live entries need 0 to 2 tries and a key that rehashes to itself.
    return e.Tries >= 0 && e.Tries < MaxTries && IsWithinBounds(e.VertexSource, e.FragmentSource) && AreExtensionsValid(e.Extensions) && AreAttributesValid(e.Attrs) && e.Key == ComputeKey(e.Scene, e.Version, e.Extensions, e.VertexSource, e.FragmentSource);
  }

  /// <summary>
  /// <para>
  /// The given-up form of an entry: its identity kept, its sources dropped.
  /// </para>
  /// </summary>
  /// <param name="entry">The entry.</param>
  private static CacheEntry MarkGivenUp(CacheEntry entry) => new() {
    Key = entry.Key,
    Scene = entry.Scene,
    Version = entry.Version,
    Gl2 = entry.Gl2,
    AccessedAt = entry.AccessedAt,
    Tries = MaxTries,
  };

  /// <summary>
  /// <para>
  /// The verified entries of the file, read once. A file that is missing,
  /// too large or unreadable counts as empty.
  /// </para>
  /// </summary>
  private List<CacheEntry> Load() {
    // Read once per instance, so later changes to the file by anything else are not seen.
    if (_entries is not null) {
      return _entries;
    }

    List<CacheEntry> r = new List<CacheEntry>();
    try {
      // A file over 16 MiB counts as empty.
      if (File.Exists(_path) && new FileInfo(_path).Length <= 16 << 20) {
        // Only the first 256 file entries are looked at, valid or not. Of duplicate keys the first
        // is kept.
        foreach (CacheEntry? e in (System.Text.Json.JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_path))?.Entries ?? new List<CacheEntry>()).Take(MaxFileEntries)) {
          if (IsValid(e) && !r.Any(x => x.Key == e!.Key)) {
            r.Add(e!);
          }
        }
      }
    } catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException) {
      // Any read failure discards what was gathered so far instead of keeping a partial list.
      r.Clear();
    }

    // Trimmed on load, so a file written under larger caps is cut to the current ones.
    Trim(r);
    return _entries = r;
  }

  /// <summary>
  /// <para>
  /// Drops the oldest until both bounds hold.
  /// </para>
  /// </summary>
  /// <param name="entries">The entries.</param>
  private static void Trim(List<CacheEntry> entries) {
    // The smallest AccessedAt goes first, and on a tie the earlier index goes. With 33 entries one
    // is removed. MaxBytes is 4,194,304 bytes. Given-up entries add no bytes but still count
    // toward MaxEntries.
    long total = entries.Sum(x => x.Bytes);
    while (entries.Count > MaxEntries || total > MaxBytes) {
      int oldest = 0;
      for (int i = 1; i < entries.Count; i++) {
        if (entries[i].AccessedAt < entries[oldest].AccessedAt) {
          oldest = i;
        }
      }

      total -= entries[oldest].Bytes;
      entries.RemoveAt(oldest);
    }
  }

  private static readonly JsonSerializerOptions FileJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

  /// <summary>
  /// <para>
  /// Writes the file through a temporary one. A failure is swallowed.
  /// </para>
  /// </summary>
  private void Save() {
    try {
      _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      string temp = _path + Resources.Strings.ac();
      // Every caller loads before saving, so _entries is set here.
      File.WriteAllText(temp, JsonSerializer.Serialize(new CacheFile { Entries = _entries!.ToList(), }, FileJson));
      // The full text is written to the temporary file first, then moved over the old one, so a
      // failed write leaves the previous file in place.
      File.Move(temp, _path, true);
    } catch (Exception x) when (x is IOException or UnauthorizedAccessException) {
    }
  }

  /// <summary>
  /// A file without "entries" reads back null here, and Load treats that as empty.
  /// </summary>
  private sealed class CacheFile {
    [System.Text.Json.Serialization.JsonPropertyName("entries")]
    public List<CacheEntry> Entries {
      get; set;
    }
  }

  /// <summary>
  /// <para>
  /// Adds the programs the store does not hold yet, under the key they hash
  /// to, and returns how many it kept. A program the store would not keep is
  /// skipped; the caps are applied afterwards.
  /// </para>
  /// </summary>
  /// <param name="scene">The page's declared id.</param>
  /// <param name="version">Its draw version.</param>
  /// <param name="programs">The programs.</param>
  /// <param name="at">The store time.</param>
  /// <param name="addedKeys">
  /// Receives the key of each entry actually added.
  /// </param>
  /// <returns>The count taken.</returns>
  public int AddEntries(string scene, long version, IEnumerable<ProgramSpec> programs, long at, List<string>? addedKeys = null) {
    lock (_gate) {
      List<CacheEntry> entries = Load();
      int added = 0;
      foreach (ProgramSpec o in programs) {
        // The key comes from the caller's scene and version, so the same sources under a new
        // version get a separate entry.
        string key = ComputeKey(scene, version, o.Extensions, o.VertexShader, o.FragmentShader);
        // The check also matches given-up entries and programs added earlier in this loop.
        if (entries.Any(e => e.Key == key)) {
          continue;
        }

        CacheEntry q = new() {
          Key = key,
          Scene = scene,
          Version = version,
          Gl2 = o.UseWebGL2,
          Attrs = o.Attrs,
          Extensions = o.Extensions,
          VertexSource = o.VertexShader,
          FragmentSource = o.FragmentShader,
          AccessedAt = at,
        };
        // Full validation runs here too. A program that fails it is skipped and not counted.
        if (IsValid(q)) {
          entries.Add(q);
          addedKeys?.Add(key);
          added++;
        }
      }

      if (added == 0) {
        return 0;
      }

      // The count and addedKeys reflect what was added before trimming. Trim can then drop some of
      // those entries when they are the oldest.
      Trim(entries);
      Save();
      return added;
    }
  }

  /// <summary>
  /// <para>
  /// Drops every entry whose scene is not installed at the version it was
  /// stored under, including scenes no longer installed, and returns how many
  /// it dropped.
  /// </para>
  /// </summary>
  /// <param name="installed">The scene's installed version, or null when it is not installed.</param>
  public int RemoveUninstalled(Func<string, long?> installed) {
    lock (_gate) {
      List<CacheEntry> entries = Load();
      // Given-up entries are removed by the same rule.
      int c = entries.RemoveAll(e => installed(e.Scene) is not { } v || v != e.Version);
      if (c > 0) {
        Save();
      }

      return c;
    }
  }

  /// <summary>
  /// <para>
  /// Records a run of an entry: one faster than <see cref="SavedUnderMs"/>
  /// drops it, any other counts a try and gives it up at <see cref="MaxTries"/>.
  /// </para>
  /// </summary>
  /// <param name="key">The key.</param>
  /// <param name="elapsedMs">The link time, ms.</param>
  public void RecordOutcome(string key, double elapsedMs) {
    lock (_gate) {
      List<CacheEntry> entries = Load();
      int i = entries.FindIndex(e => e.Key == key);
      // An unknown or given-up key changes nothing and writes nothing.
      if (i < 0 || entries[i].GivenUp) {
        return;
      }

      // A run under 100 ms means the cached copy is no longer needed, so the entry goes. NaN
      // compares false here and counts as a try.
      if (elapsedMs < SavedUnderMs) {
        entries.RemoveAt(i);
      } else if (entries[i].Tries + 1 >= MaxTries) {
        entries[i] = MarkGivenUp(entries[i]);
      } else {
        entries[i] = entries[i] with { Tries = entries[i].Tries + 1 };
      }

      Save();
    }
  }

  /// <param name="key">The key.</param>
  public void GiveUp(string key) {
    lock (_gate) {
      List<CacheEntry> entries = Load();
      int i = entries.FindIndex(e => e.Key == key);
      if (i < 0 || entries[i].GivenUp) {
        return;
      }

      entries[i] = MarkGivenUp(entries[i]);
      Save();
    }
  }
}
