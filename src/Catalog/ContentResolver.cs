using System.Text;
using Licensing;

namespace Catalog;

/// <summary>
/// Reads scene files, loose on disk or from the pack file of the nearest folder that holds one
/// (an installed package keeps its files packed).
/// </summary>
internal static class ContentResolver
{
    /// <summary>Set when a machine policy blocks the program: then no scene file is read at all.</summary>
    public static bool Withhold { get; set; }

    /// <summary>The pack the bundled scenes may ship in, inside the scenes folder.</summary>
    public static string BundledPack => Path.Combine(AppContext.BaseDirectory, global::Resources.Strings.Bc(), Licensing.Resources.Messages.hC());

    /// <summary>Whether the bundled scenes ship packed.</summary>
    public static bool BundledFromPack => File.Exists(BundledPack);

    public static PackReader OpenPack(string path) => new(path);

    /// <summary>The loose file, else the pack and the entry inside it; null when neither exists.</summary>
    private static (string? Loose, PackReader? Pack, PackEntry? Entry) Locate(string path)
    {
        var full = Path.GetFullPath(path);
        if (Withhold) return (null, null, null);
        if (File.Exists(full)) return (full, null, null);
        for (var dir = Path.GetDirectoryName(full); dir != null; dir = Path.GetDirectoryName(dir))
        {
            var pack = Path.Combine(dir, Licensing.Resources.Messages.hC());
            if (!File.Exists(pack)) continue;
            var reader = new PackReader(pack);
            var entry = reader.Find(Path.GetRelativePath(dir, full));
            return entry == null ? (null, null, null) : (null, reader, entry);
        }
        return (null, null, null);
    }

    public static bool Exists(string path) => !Withhold && Directory.Exists(path) || Locate(path) is { Loose: not null } or { Entry: not null };

    public static long? GetLength(string path) => Locate(path) switch
    {
        { Loose: { } loose } => new FileInfo(loose).Length,
        { Entry: { } entry } => entry.Length,
        _ => null,
    };

    private static Stream? Open((string? Loose, PackReader? Pack, PackEntry? Entry) found) => found switch
    {
        { Loose: { } loose } => File.OpenRead(loose),
        { Pack: { } pack, Entry: { } entry } => pack.Open(entry),
        _ => null,
    };

    public static Stream OpenRead(string path) => Open(Locate(path)) ?? throw new FileNotFoundException(null, path);

    public static byte[]? ReadBytes(string path)
    {
        // One lookup: a directory or a missing file finds nothing.
        using var stream = Open(Locate(path));
        if (stream == null) return null;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static string? ReadText(string path) => ReadBytes(path) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;
}
