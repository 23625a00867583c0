using System.IO.Compression;

namespace Licensing;

/// <summary>One file in a scene pack.</summary>
internal sealed record PackEntry(string Name, long Length);

/// <summary>Writes a folder's files into one pack file, a zip archive of stored entries.</summary>
internal static class PackageWriter
{
    /// <summary>Packs every file under <paramref name="dir"/> whose relative path passes
    /// <paramref name="include"/>; returns the number of files packed.</summary>
    public static int Write(string dir, string packPath, Func<string, bool>? include)
    {
        int count = 0;
        using var archive = ZipFile.Open(packPath, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            if (Path.GetFullPath(file) == Path.GetFullPath(packPath) || include?.Invoke(rel) == false) continue;
            archive.CreateEntryFromFile(file, rel, CompressionLevel.NoCompression);
            count++;
        }
        return count;
    }
}

/// <summary>Reads a pack file; the file is opened only while an entry is read.</summary>
internal sealed class PackReader
{
    private readonly string _path;
    private readonly Dictionary<string, PackEntry> _entries = new(StringComparer.Ordinal);

    public PackReader(string path)
    {
        _path = path;
        using var archive = ZipFile.OpenRead(path);
        foreach (var e in archive.Entries)
            _entries[e.FullName] = new PackEntry(e.FullName, e.Length);
    }

    public IEnumerable<PackEntry> Entries => _entries.Values;

    /// <summary>The release channel the pack was made for, from its "channel" entry; empty without one.</summary>
    public string Channel => Find("channel") is { } entry ? new StreamReader(Open(entry)).ReadToEnd().Trim() : "";

    public PackEntry? Find(string relPath) => _entries.GetValueOrDefault(relPath.Replace('\\', '/'));

    public Stream Open(PackEntry entry)
    {
        using var archive = ZipFile.OpenRead(_path);
        var copy = new MemoryStream((int)entry.Length);
        using (var s = archive.GetEntry(entry.Name)!.Open()) s.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }
}
