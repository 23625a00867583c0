using System.Text.Json;
using System.Text.Json.Serialization;

namespace App2;

/// <summary>
/// A cached shader program, as kept in the program cache file.
/// </summary>
internal sealed record class CacheEntry {
  /// <summary>
  /// The lowercase SHA-256 hex from ProgramCache.ComputeKey over scene, version, extensions and
  /// both sources. A live entry whose key does not match that hash fails validation on load and is
  /// dropped.
  /// </summary>
  [JsonPropertyName("key")] public string Key { get; init; } = "";

  /// <summary>
  /// <para>
  /// The scene the entry was stored under. An entry whose scene is no longer
  /// installed at the version it was stored under is dropped by
  /// <see cref="ProgramCache.RemoveUninstalled"/>.
  /// </para>
  /// </summary>
  [JsonPropertyName("scene")] public string Scene { get; init; } = "";

  /// <summary>
  /// <para>
  /// The version the entry was stored under, against the version the installed
  /// scene declares now.
  /// </para>
  /// </summary>
  [JsonPropertyName("version")] public long Version { get; init; }

  /// <summary>
  /// Not part of the key, so two programs that differ only in this flag share one key. A file entry
  /// without the field reads back as true.
  /// </summary>
  [JsonPropertyName("gl2")] public bool Gl2 { get; init; } = true;

  [JsonPropertyName("attrs")] public ContextAttributes? Attrs { get; init; }

  [JsonPropertyName("ext")] public string[] Extensions { get; init; } = [];

  [JsonPropertyName("vs")] public string VertexSource { get; init; } = "";

  [JsonPropertyName("fs")] public string FragmentSource { get; init; } = "";

  [JsonPropertyName("at")] public long AccessedAt { get; init; }

  /// <summary>
  /// <para>
  /// How many failed runs have been recorded against this entry.
  /// <see cref="ProgramCache.RecordOutcome(string, double)"/> counts it up one
  /// per slow run, and <see cref="ProgramCache.GiveUp(string)"/> writes the
  /// entry off at once. At <c>ProgramCache.MaxTries</c> the entry is given up.
  /// </para>
  /// </summary>
  [JsonPropertyName("tries")] public int Tries { get; init; }

  /// <summary>
  /// Only Tries equal to MaxTries passes validation, so a loaded entry never holds a higher count.
  /// </summary>
  [JsonIgnore] public bool GivenUp => Tries >= ProgramCache.MaxTries;

  /// <summary>
  /// Counted in UTF-8 bytes, not chars: a 10-char source with one "é" counts 11. This is zero for a
  /// given-up entry, whose sources are empty.
  /// </summary>
  [JsonIgnore] public int Bytes => System.Text.Encoding.UTF8.GetByteCount(VertexSource) + System.Text.Encoding.UTF8.GetByteCount(FragmentSource);

  /// <summary>
  /// Only the program is sent back to the page: key, scene, version, time and tries are left out,
  /// and a null Attrs is omitted.
  /// </summary>
  public string ToJson() => System.Text.Json.JsonSerializer.Serialize(
    new {
      gl2 = Gl2,
      attrs = Attrs,
      ext = Extensions,
      vs = VertexSource,
      fs = FragmentSource,
    }, PageJson);

  private static readonly JsonSerializerOptions PageJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
