using System.Linq;
using Licensing;
using Resources;

namespace Catalog;

/// <summary>Checks and copying for scene import and export.</summary>
internal static class SceneFiles
{
    private const int MaxFiles = 5000;
    /// <summary>
    /// 209715200 = 200 × 1024 × 1024 bytes.
    /// </summary>
    private const long MaxBytes = 209715200L;

    /// <summary>
    /// Best effort: I/O and permission failures are swallowed, and any other exception still
    /// propagates.
    /// </summary>
    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Whether an entry is a symbolic link or a directory junction.
    /// </summary>
    private static bool Symlink(FileSystemInfo f) =>
        (f.Attributes & FileAttributes.ReparsePoint) != 0 || f.LinkTarget is not null;

    /// <summary>
    /// Whether the path itself, or anything anywhere below it, is a symbolic link or junction.
    /// </summary>
    public static bool ContainsLink(string dir)
    {
        var root = Directory.Exists(dir) ? new DirectoryInfo(dir) : (FileSystemInfo)new FileInfo(dir);
        if (Symlink(root)) return true;
        if (root is not DirectoryInfo d) return false;

        // AttributesToSkip None makes hidden and system entries get checked too; by default they
        // would be skipped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };
        return d.EnumerateFileSystemInfos(Strings.FQ(), options).Any(Symlink);
    }

    private static FileIssue? Budget(string dir)
    {
        long bytes = 0; int count = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None };
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles(Strings.FQ(), options))
        {
            // The count is checked before the size, so file 5001 fails as too many files however
            // small it is.
            if (++count > MaxFiles) return FileIssue.TooManyFiles;
            // A running total equal to MaxBytes still passes; only exceeding it fails.
            if ((bytes += f.Length) > MaxBytes) return FileIssue.TooBig;
        }
        return null;
    }

    private static void Copy(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in new DirectoryInfo(src).EnumerateFiles())
            f.CopyTo(Path.Combine(dst, f.Name));
        foreach (var d in new DirectoryInfo(src).EnumerateDirectories())
            Copy(d.FullName, Path.Combine(dst, d.Name));
    }

    /// <summary>
    /// Finds the scene's main file: a file with the preferred name, else the only file with a
    /// scene extension. A folder holding nothing but one subfolder is looked into. Anything
    /// else is ambiguous and is refused rather than guessed at.
    /// </summary>
    public static (string Dir, string Page)? FindSceneFile(string dir)
    {
        var candidates = Directory.EnumerateFileSystemEntries(dir)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(n => !n.StartsWith('.') && n != Strings.TB())
            .ToList();
        var page = candidates.FirstOrDefault(n => n.Equals(Strings.GD(), StringComparison.OrdinalIgnoreCase)
                                               || n.Equals(Strings.Tb(), StringComparison.OrdinalIgnoreCase));
        if (page is not null) return (dir, page);

        var scenes = candidates.Where(c =>
        {
            // Lowercased first, so extensions in any case match.
            var ext = Path.GetExtension(c).ToLowerInvariant();
            return ext == Strings.hJ() || ext == Strings.hj();
        }).ToList();
        if (scenes.Count == 1) return (dir, scenes[0]);

        var dirs = candidates.Where(n => Directory.Exists(Path.Combine(dir, n))).ToList();
        // Descends only when the single remaining entry is a directory. Each level repeats the
        // same search.
        if (candidates.Count == 1 && dirs.Count == 1) return FindSceneFile(Path.Combine(dir, dirs[0]));

        return null;
    }

    /// <summary>The plain-language sentence shown for why a scene could not be copied in.</summary>
    public static string DescribeError(FileIssue issue) => issue switch
    {
        FileIssue.Unreadable => Strings.hL(),
        FileIssue.UnsafePath => Strings.hl(),
        FileIssue.Symlink => Strings.hM(),
        FileIssue.TooBig => Strings.hm(),
        FileIssue.TooManyFiles => Strings.hN(),
        FileIssue.NoIndex => Strings.hn(),
        FileIssue.Unsupported => Strings.hO(),
        FileIssue.CopyFailed => Strings.ho(),
        _ => Strings.hP(),
    };

    /// <summary>
    /// Copies a scene folder, or the folder inside a zip archive, into its own folder under the
    /// library's custom root. Returns the scene's name and FileIssue.None, or the issue that
    /// stopped it; <paramref name="id"/> and <paramref name="entry"/> name the new folder and
    /// its main page.
    /// </summary>
    public static (string name, FileIssue) CopyPackage(SceneLibrary lib, string path, out string id, out string entry)
    {
        id = entry = "";
        string? unpacked = null;
        try
        {
            string source = path;
            if (File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                unpacked = Path.Combine(Path.GetTempPath(), "scene-import-" + Guid.NewGuid().ToString("N"));
                var extracted = ZipExtractor.Extract(path, unpacked, MaxBytes, MaxFiles);
                if (extracted != FileIssue.None) return ("", extracted);
                source = unpacked;
            }
            else if (!Directory.Exists(path)) return ("", File.Exists(path) ? FileIssue.Unsupported : FileIssue.Unreadable);
            if (ContainsLink(source)) return ("", FileIssue.Symlink);
            if (Budget(source) is { } over) return ("", over);
            if (FindSceneFile(source) is not var (dir, page)) return ("", FileIssue.NoIndex);
            (id, string name) = lib.ReserveFolderName(Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(path)));
            string target = Path.Combine(lib.CustomRoot, id);
            try { Copy(dir, target); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                TryDelete(target);
                return ("", FileIssue.CopyFailed);
            }
            entry = page;
            return (name, FileIssue.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return ("", FileIssue.Unreadable);
        }
        finally
        {
            if (unpacked != null) TryDelete(unpacked);
        }
    }
}
