using System.Text;
using Licensing;

namespace Catalog;

/// <summary>
/// Reads scene files, loose on disk or from the pack file of the nearest folder that holds one
/// (an installed package keeps its files packed).
/// </summary>
internal static class ContentResolver
{
    /// <summary>The loose file, else the pack and the entry inside it; null when neither exists.</summary>
    private static (string? Loose, PackReader? Pack, PackEntry? Entry) Locate(string path)
    {
        var full = Path.GetFullPath(path);
        if (File.Exists(full)) return (full, null, null);
        for (var dir = Path.GetDirectoryName(full); dir != null; dir = Path.GetDirectoryName(dir))
        {
            var pack = Path.Combine(dir, Licensing.Resources.Messages.hC());
            if (!File.Exists(pack)) continue;
            var reader = new PackReader(pack);
            var entry = reader.A(Path.GetRelativePath(dir, full));
            return entry == null ? (null, null, null) : (null, reader, entry);
        }
        return (null, null, null);
    }

    public static bool Exists(string path) => Directory.Exists(path) || Locate(path) is { Loose: not null } or { Entry: not null };

    public static long? GetLength(string path) => Locate(path) switch
    {
        { Loose: { } loose } => new FileInfo(loose).Length,
        { Entry: { } entry } => entry.Length,
        _ => null,
    };

    public static Stream OpenRead(string path) => Locate(path) switch
    {
        { Loose: { } loose } => File.OpenRead(loose),
        { Pack: { } pack, Entry: { } entry } => pack.A(entry),
        _ => throw new FileNotFoundException(null, path),
    };

    public static byte[]? ReadBytes(string path)
    {
        if (!Exists(path) || Directory.Exists(path)) return null;
        using var stream = OpenRead(path);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static string? ReadText(string path) => ReadBytes(path) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;
}
