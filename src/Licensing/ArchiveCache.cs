/*
 * Fetches content packages over HTTP, checks them, unpacks them into a cache directory and finds
 * cached versions later. DownloadFileAsync streams a response into a temporary file and checks its
 * byte count and SHA-256 while it writes. InstallArchive extracts an archive into a private
 * staging folder, validates the extracted tree and then swaps it into the target folder.
 * TryFinalizeCache packs an already unpacked cache folder into a package file in place.
 * DownloadFileAsync and InstallArchive both return null on success and a reason string on
 * rejection. The static sets they share are read-only after type initialisation.
 */
namespace Licensing {
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Globalization;

/// <summary>Downloads, verifies, extracts and caches background content packages.</summary>
internal static class ArchiveCache {
    public static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ZipTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Comparisons ignore case and are made against FileInfo.Extension values, which include the
    /// leading dot.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase) {
        Resources.Messages.hJ(), Resources.Messages.jx(), Resources.Messages.jZ(), Resources.Messages.EO(), Resources.Messages.Jr(), Resources.Messages.JS(), Resources.Messages.JT(), Resources.Messages.jV(), Resources.Messages.jv(), Resources.Messages.KP(), Resources.Messages.KK(), Resources.Messages.KN(),
    };

    /// <summary>Thumbnail file names, in order of preference.</summary>
    public static readonly string[] ThumbnailNames = { Resources.Messages.kC(), Resources.Messages.Id() };

    /// <summary>Returns the first existing thumbnail in <paramref name="dir"/>, or null.</summary>
    public static string? FindThumbnail(string dir) => ThumbnailNames.Select(n => Path.Combine(dir, n)).FirstOrDefault(File.Exists);

    /// <summary>Creates a client that does not dispose the shared handler.</summary>
    public static HttpClient CreateHttpClient(HttpMessageHandler handler, TimeSpan timeout) {
        return new HttpClient(handler, false) { Timeout = timeout };
    }

    /// <summary>Hosts whose URLs are trusted when they use HTTPS on the default port.</summary>
    private static readonly string[] OwnHosts = { Resources.Messages.bH(), Resources.Messages.kc() };

    /// <summary>Picks the entry's own HTTPS URL when valid (trusted only for our hosts),
    /// otherwise the fallback URL.</summary>
    public static (string Url, bool Trusted) ResolveDownloadUrl(SceneEntry e, string u) {
        if (e.Url is string url && Uri.TryCreate(url, UriKind.Absolute, out var d) && d.Scheme == Uri.UriSchemeHttps && d.UserInfo.Length == 0) {
            // Trust needs both the default port and an IdnHost matching one of OwnHosts, ignoring
            // case. A URL such as one on an own host at port 8443 is still used, but untrusted.
            // IdnHost compares the ASCII (punycode) form of the host.
            return (d.AbsoluteUri, d.IsDefaultPort && Array.Exists(OwnHosts, h => string.Equals(h, d.IdnHost, StringComparison.OrdinalIgnoreCase)));
        }

        // A missing, relative, non-HTTPS or credential-bearing entry URL falls back to the
        // caller's URL, which is reported as trusted.
        return (u, true);
    }

    /// <summary>Downloads one URL into <paramref name="tmpFile"/>, checking the size and the
    /// SHA-256 while streaming. Returns null on success, else a reject reason.</summary>
    public static async Task<string?> DownloadFileAsync(
        HttpClient http, HttpRequestMessage req, SceneEntry e, string tmpFile, bool needLength, CancellationToken ct)
    {
        try {
        // ResponseHeadersRead lets the body stream instead of being buffered, so the size limit
        // below can stop an oversized download early.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Only 200 is accepted, so 206 or 304 are rejected too; the numeric status is appended to
        // the reason.
        if (resp.StatusCode != HttpStatusCode.OK) { return Resources.Messages.TD() + (int) resp.StatusCode; }
        var length = resp.Content.Headers.ContentLength;
        if (length is { } len && len != e.Size) { return Resources.Messages.Td(); }
        // A missing Content-Length is tolerated unless needLength is set; in that case only the
        // byte counting in the loop guards the size.
        if (length is null && needLength) { return Resources.Messages.TE(); }
        Directory.CreateDirectory(Path.GetDirectoryName(tmpFile)!);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        string? rejected = null;
        {
            // The inner block disposes the write stream before any deletion or hash check below,
            // since the file is opened with FileShare.None.
            await using var dst = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None);
            var buf = new byte[80 * 1024];
            int n;
            while ((n = await src.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false)) > 0) {
                total += n;
                // The download stops as soon as the running total passes the expected size, before
                // that chunk is hashed or written. With Size 100 and chunks of 80 then 30, the
                // total reaches 110 and the file is rejected with only 80 bytes written.
                if (total > e.Size) { rejected = Resources.Messages.Te(); break; }
                sha.AppendData(buf, 0, n);
                dst.Write(buf, 0, n);
            }
        }
        if (rejected is not null) { DeleteFileQuietly(tmpFile); return rejected; }
        // A body that ends early, such as 90 of 100 bytes, is rejected here after the loop.
        if (total != e.Size) { DeleteFileQuietly(tmpFile); return Resources.Messages.TF(); }
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept lowercase
        // expected hashes.
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(e.Sha256, StringComparison.OrdinalIgnoreCase)) { DeleteFileQuietly(tmpFile); return Resources.Messages.Tf(); }
        return null;
        } catch (Exception x) when (x is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException) {
            DeleteFileQuietly(tmpFile);
            // Caller cancellation is rethrown after cleanup. A timeout cancellation while ct is
            // still live becomes a reject reason naming the exception type.
            if (ct.IsCancellationRequested) { throw; }
            return Resources.Messages.TG() + x.GetType().Name + Resources.Messages.bB();
        }
    }

    /// <summary>Extracts <paramref name="archive"/> into a staging directory under
    /// <paramref name="baseDir"/>, validates it, then moves it to <paramref name="targetDir"/>.
    /// Returns null on success, else a reject reason.</summary>
    public static string? InstallArchive(string archive, string baseDir, string targetDir, string expectId, long? minSize = null)
    {
        // A fresh Guid in the staging name keeps concurrent installs into the same baseDir from
        // sharing a folder.
        var stage = Path.Combine(baseDir, Resources.Messages.fx() + Guid.NewGuid().ToString(Resources.Messages.aC()));
        try {
        Directory.CreateDirectory(baseDir);
        // The numeric limits are passed to the extractor, and any result other than FileIssue.None
        // is turned into a reason.
        var issue = ZipExtractor.Extract(archive, stage, 209715200L, 50000);
        if (issue != FileIssue.None) { return Resources.Messages.Kx() + Catalog.SceneFiles.DescribeError(issue); }
        // This runs before the file scan below, so a stage rejected here is never enumerated.
        if (Catalog.SceneFiles.ContainsLink(stage)) { return Resources.Messages.KY(); }
        foreach (var p in new DirectoryInfo(stage).EnumerateFiles(Resources.Messages.FQ(), SearchOption.AllDirectories)) {
            // Every extracted file must have an allowed extension. The first mismatch rejects the
            // archive and is named in the reason.
            if (!Types.Contains(p.Extension)) { return Resources.Messages.Ky() + p.Extension; }
        }
        if (!File.Exists(Path.Combine(stage, Resources.Messages.GD())) || FindThumbnail(stage) is null) { return Resources.Messages.KZ(); }
        // An unreadable or id-less metadata file makes ReadEntryId return null, which never
        // matches a non-null expectId.
        if (expectId is not null && ReadEntryId(stage) != expectId) { return Resources.Messages.Kz(); }
        if (minSize is { } min) {
            var size = ParseSizeFromJson(ReadFileOrNull(Path.Combine(stage, Resources.Messages.hy())));
            // The size must be strictly greater than min. With min 500, a found size of 500 fails,
            // and a missing or invalid size fails as well.
            if (size is not { } found || found <= min) { return $"{Resources.Messages.kA()}{min}"; }
        }
        if (expectId is not null) {
            PackDirectory(stage);
        }
        // Directory.Move fails when the destination exists, so the old target is removed first.
        // Between these two steps no folder exists at targetDir.
        if (Directory.Exists(targetDir)) {
            Directory.Delete(targetDir, true);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(targetDir)!);
        // After the move the stage path is gone, so the cleanup in finally has nothing left to
        // delete. On every earlier return, finally removes the partial stage.
        Directory.Move(stage, targetDir);
        return null;
        } catch (Exception x) when (x is IOException or UnauthorizedAccessException) {
            return Resources.Messages.ka() + x.GetType().Name + Resources.Messages.bB();
        } finally {
            DeleteDirectoryQuietly(stage);
        }
    }

    /// <summary>Packs the directory's files (bar thumbnails) into its package file, deletes the
    /// packed files, then removes directories left empty.</summary>
    private static void PackDirectory(string dir)
    {
        // Thumbnails stay loose so FindThumbnail still finds them after packing. The set holds
        // bare names, so only top-level thumbnails are kept; one in a subfolder has a relative
        // path like sub/name and is packed and deleted.
        var skip = new HashSet<string>(ThumbnailNames, StringComparer.OrdinalIgnoreCase);
        var pack = Path.Combine(dir, Resources.Messages.hC());
        // The filter excludes the package itself because it is written inside the directory being
        // packed. A zero count is thrown as an IOException, which InstallArchive turns into a
        // reason.
        if (PackageWriter.Write(dir, pack, name => !skip.Contains(name) && name != Resources.Messages.hC()) == 0) {
            throw new IOException(Resources.Messages.kB());
        }
        // ToList snapshots the tree before deletions change it. Backslashes are normalised so
        // relative paths compare in the same form as the names.
        foreach (var file in Directory.EnumerateFiles(dir, Resources.Messages.FQ(), SearchOption.AllDirectories).ToList()) {
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            if (rel != Resources.Messages.hC() && !skip.Contains(rel)) { File.Delete(file); }
        }
        // Sorting by descending length visits children before their parents, so a parent that only
        // held empty folders is itself empty by the time it is checked.
        foreach (var sub in Directory.EnumerateDirectories(dir, Resources.Messages.FQ(), SearchOption.AllDirectories).OrderByDescending(s => s.Length).ToList()) {
            if (!Directory.EnumerateFileSystemEntries(sub).Any()) { Directory.Delete(sub); }
        }
    }

    /// <summary>Packs an unpacked cache directory into its package file, verifies the package
    /// against the files on disk, then removes the loose files. Returns false when nothing was
    /// done or the check failed.</summary>
    public static bool TryFinalizeCache(string dir)
    {
        // The package is built as a sibling path rather than inside dir, so it cannot appear in
        // its own file enumeration.
        var pack = dir.TrimEnd(Path.DirectorySeparatorChar) + Resources.Messages.kb();
        try {
            // Only unpacked folders are handled: the required loose file must exist and no package
            // may exist yet.
            if (!File.Exists(Path.Combine(dir, Resources.Messages.GD())) || File.Exists(Path.Combine(dir, Resources.Messages.hC()))) { return false; }
            var skip = new HashSet<string>(ThumbnailNames, StringComparer.OrdinalIgnoreCase);
            var count = PackageWriter.Write(dir, pack, name => !skip.Contains(name));
            var reader = new PackReader(pack);
            var files = Directory.EnumerateFiles(dir, Resources.Messages.FQ(), SearchOption.AllDirectories)
                .Select(f => (Path: f, Relative: Path.GetRelativePath(dir, f).Replace('\\', '/')))
                .Where(f => !skip.Contains(f.Relative))
                .ToList();
            // The check compares counts on three sides and then each loose file's length with its
            // entry. Contents are not compared.
            if (count == 0 || reader.Entries.Count() != count || files.Count != count || files.Any(f => reader.Find(f.Relative) is not { } entry || entry.Length != new FileInfo(f.Path).Length)) {
                File.Delete(pack);
                return false;
            }
            // The package is moved into place before any loose file is deleted, so a failed move
            // leaves the originals intact.
            File.Move(pack, Path.Combine(dir, Resources.Messages.hC()));
            foreach (var f in files) { File.Delete(f.Path); }
            foreach (var sub in Directory.EnumerateDirectories(dir, Resources.Messages.FQ(), SearchOption.AllDirectories).OrderByDescending(s => s.Length).ToList()) {
                if (!Directory.EnumerateFileSystemEntries(sub).Any()) { Directory.Delete(sub); }
            }
            return true;
        } catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or JsonException) {
            try { File.Delete(pack); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Either the loose required file or the package file counts.
    /// </summary>
    public static bool HasPackageFiles(string dir) => File.Exists(Path.Combine(dir, Resources.Messages.GD())) || File.Exists(Path.Combine(dir, Resources.Messages.hC()));

    /// <summary>Reads the id string from the directory's metadata file, or null.</summary>
    private static string? ReadEntryId(string dir)
    {
        try {
            var q = new FileInfo(Path.Combine(dir, Resources.Messages.hy()));
            // Files over 262144 bytes are treated as having no id.
            if (!q.Exists || q.Length > 262144) { return null; }
            using var d = JsonDocument.Parse(File.ReadAllText(q.FullName));
            // Only a string id is returned; a numeric or object id gives null.
            return d.RootElement.ValueKind == JsonValueKind.Object && d.RootElement.TryGetProperty(Resources.Messages.di(), out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
        } catch (Exception x) when (x is IOException or JsonException) {
            return null;
        }
    }

    public static bool IsValidEntry(string dir) => HasPackageFiles(dir) && FindThumbnail(dir) is not null;

    /// <summary>Returns the directory for <paramref name="version"/> when valid, else the newest
    /// valid older version under <paramref name="root"/>, or null.</summary>
    public static (long, string)? FindVersionDirectory(string root, long version)
    {
        // Invariant culture keeps the folder name free of locale-specific digit formatting.
        var exact = Path.Combine(root, version.ToString(CultureInfo.InvariantCulture));
        if (IsValidEntry(exact)) { return (version, exact); }
        if (!Directory.Exists(root)) { return null; }
        (long, string)? best = null;
        foreach (var sub in Directory.EnumerateDirectories(root)) {
            // Only folder names that parse as a number below version qualify. For version 7 with
            // folders 3, 5, 9 and abc, the exact folder 7 is tried first; if it is not valid, 5 is
            // chosen.
            if (long.TryParse(Path.GetFileName(sub), out var v) && v < version && IsValidEntry(sub)) {
                if (best is null || v > best.Value.Item1) { best = (v, sub); }
            }
        }
        return best;
    }

    public static void DeleteFileQuietly(string p) { try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    public static void DeleteDirectoryQuietly(string directory)
    {
        try {
        if (Directory.Exists(directory)) { Directory.Delete(directory, true); }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>Writes the text beside its target then replaces it.</summary>
    public static void WriteFileAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the overwriting move replaces it as a
        // rename within one folder.
        var tmp = path + Resources.Messages.ac();
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, true);
    }

    public static string? ReadFileOrNull(string path)
    {
        try {
            // A missing file and an unreadable file both give null.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>Reads a non-negative integer size property from a JSON object, or null.</summary>
    public static long? ParseSizeFromJson(string? json)
    {
        // Here the cap applies to the string length in characters, not to bytes.
        if (json is null || json.Length > 262144) { return null; }
        try {
            using var d = JsonDocument.Parse(json);
            // The value must be a non-negative integer that fits in a long, so 12.5, -1 or "12" as
            // a string all give null.
            if (d.RootElement.ValueKind != JsonValueKind.Object || !d.RootElement.TryGetProperty(Resources.Messages.BW(), out var i) || i.ValueKind != JsonValueKind.Number || !i.TryGetInt64(out var value) || value < 0) {
                return null;
            }
            return value;
        } catch (JsonException) {
            return null;
        }
    }
}

internal static class EmbeddedData {
    /// <summary>
    /// Returns a fixed 32-byte sequence as a read-only span.
    /// </summary>
    public static ReadOnlySpan<byte> GetEmbeddedBytes() => new byte[] {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };
}
}
