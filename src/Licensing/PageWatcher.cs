using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Licensing;

/// <summary>
/// Asks the page for its light on a short poll and sends the light back
/// only when it has changed, not on every poll.
/// </summary>
sealed class PageWatcher : System.IDisposable
{
    /// <summary>
    /// How often the page is looked at. This is not the rate of sending,
    /// only of looking.
    /// </summary>
    public const int PollMs = 100;

    /// <summary>How long one question to the page may take before the poll moves on.</summary>
    public const int AskTimeoutMs = 400;

    private readonly Func<string, System.Threading.Tasks.Task<string>> _run;
    private readonly Func<bool> _hasPage;
    /// <summary>
    /// The last script sent to the page. It outlives a poll that timed out, so a new question is
    /// sent only after the previous one has finished, which keeps at most one in flight.
    /// </summary>
    private System.Threading.Tasks.Task<string>? _asking;
    private string? _rawLight;
    private string? _cleanLight;
    private readonly System.Threading.CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts true so the first light that is read is sent even when it matches the initial null,
    /// as it does when the page reports none.
    /// </summary>
    private bool _resend = true;

    /// <param name="run">Runs a script in the page and returns its result.</param>
    /// <param name="hasPage">Whether a page exists at all. Checked on every poll.</param>
    public PageWatcher(Func<string, System.Threading.Tasks.Task<string>> run, Func<bool> hasPage)
    {
        _run = run;
        _hasPage = hasPage;
    }

    /// <summary>Forces a send even if the light has not changed since the last one.</summary>
    public void ResetResend() => _resend = true;

    /// <summary>Starts polling in the background until <see cref="Dispose"/>.</summary>
    /// <param name="tick">Run on every poll that finds an active page, before the light is read.</param>
    /// <param name="onEvents">Receives the events the page reported for the ids from <paramref name="eventIds"/>.</param>
    public void Start(
        Func<string, System.Threading.Tasks.Task> toPage, Func<bool> active,
        Func<bool>? readLight = null,
        Func<System.Threading.Tasks.Task>? tick = null,
        Func<System.Collections.Generic.IReadOnlyList<string>>? eventIds = null,
        Action<System.Collections.Generic.IReadOnlyDictionary<string, global::App2.TimeWindow>>? onEvents = null
    )
    {
        // Runs detached and nothing awaits the returned task, so the only error handling is the
        // catch blocks inside PollLoop.
        _ = PollLoop(toPage, active, readLight, tick, eventIds, onEvents);
    }

    private async System.Threading.Tasks.Task PollLoop(
        Func<string, System.Threading.Tasks.Task> toPage, Func<bool> active,
        Func<bool>? readLight,
        Func<System.Threading.Tasks.Task>? tick,
        Func<System.Collections.Generic.IReadOnlyList<string>>? eventIds,
        Action<System.Collections.Generic.IReadOnlyDictionary<string, global::App2.TimeWindow>>? onEvents
    )
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Waiting comes first, so the first look happens one PollMs after Start, and a
                // Dispose during the wait ends the loop here.
                await System.Threading.Tasks.Task.Delay(PollMs, _cts.Token);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            try
            {
                // An inactive window or a missing page skips the whole poll, including tick, and
                // leaves _resend as it was.
                if (!active() || !_hasPage())
                {
                    continue;
                }
                if (tick != null)
                {
                    await tick();
                }
                bool needsLight = readLight == null || readLight();
                // Event ids are only asked for when someone listens for them.
                System.Collections.Generic.IReadOnlyList<string>? ids = null;
                if (onEvents != null)
                {
                    var reported = eventIds?.Invoke();
                    if (reported is { Count: > 0 })
                    {
                        ids = reported;
                    }
                }
                // Nothing to ask for: no light is wanted and there are no event ids to report.
                if (!needsLight && ids == null)
                {
                    continue;
                }
                var asking = _asking;
                // A question that timed out on an earlier poll is still running, so this poll is
                // skipped rather than stacking a second script on the page.
                if (asking != null && !asking.IsCompleted)
                {
                    continue;
                }
                // Either reply goes through ParseLightState, and its second item carries the event
                // data only when ids were sent.
                _asking = asking = _run(ids == null
                    ? Resources.Messages.Ti()
                    : global::Catalog.SceneReportJson.BuildAssignScript(ids));
                // Observes a fault even when the timeout wins the race below.
                _ = asking.ContinueWith(t => t.Exception, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                var first = await System.Threading.Tasks.Task.WhenAny(
                    asking, System.Threading.Tasks.Task.Delay(AskTimeoutMs, _cts.Token)
                );
                // Either the timeout won or Dispose cancelled the delay. The reply of a timed-out
                // question is dropped, and after a cancel the while condition ends the loop.
                if (first != asking)
                {
                    continue;
                }
                // The reply may have arrived while Dispose ran; nothing is parsed or sent after
                // cancellation.
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                // Result rethrows a faulted script as AggregateException, which the filter below
                // logs before the next poll.
                var state = global::Catalog.SceneReportJson.ParseLightState(asking.Result);
                if (ids != null && state.HasValue)
                {
                    var events = global::Catalog.SceneReportJson.ParseEventMap(state.Value.Item2, ids);
                    if (events != null)
                    {
                        // ids is only set when onEvents is non-null, so this cannot be null.
                        onEvents!(events);
                    }
                }
                // On an events-only poll the light is neither compared nor sent, and _resend stays
                // set.
                if (!needsLight)
                {
                    continue;
                }
                // A reply that does not parse counts as no light, and a change to that null is
                // handled like any other change.
                string? raw = state.HasValue ? state.Value.Item1 : null;
                // The raw text is compared first so an unchanged reply skips sanitizing. The clean
                // text is compared next so raw changes that sanitize to the same string send
                // nothing.
                if (_resend || raw != _rawLight)
                {
                    string clean = global::Catalog.SceneReportJson.SanitizeReport(raw);
                    if (_resend || clean != _cleanLight)
                    {
                        await toPage(global::Catalog.SceneReportJson.BuildSetScript(clean));
                        _cleanLight = clean;
                    }
                    _rawLight = raw;
                }
                // Cleared only after a pass that reached the light. A caught exception from toPage
                // leaves it and the last light sent as they were, so the next poll sends again.
                _resend = false;
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException
                or System.InvalidOperationException or System.AggregateException)
            {
                // Logs only the exception type name, and polling goes on with the next tick.
                global::App.ConsoleLogger.WriteTimestamped(Resources.Messages.TJ() + ex.GetType().Name);
            }
        }
    }

    public void Dispose()
    {
        // Stops the loop only; a script already running in the page is not awaited.
        _cts.Cancel();
    }
}

/// <summary>
/// Extracts an archive only after its paths, entry count and sizes
/// have been checked.
/// </summary>
static class ZipExtractor
{
    /// <summary>
    /// Finds the end-of-central-directory record by hand rather than
    /// letting <see cref="System.IO.Compression.ZipArchive"/> parse
    /// it, and refuses ZIP64 archives and encrypted entries before any
    /// entry is read.
    /// </summary>
    private static FileIssue? CheckDirectory(System.IO.FileStream stream)
    {
        // 22 bytes is the smallest end-of-central-directory record, one without a comment.
        long length = stream.Length;
        if (length < 22)
        {
            return FileIssue.Unreadable;
        }
        // The record lies within the last 22 + 65535 bytes because its comment length is 16-bit. A
        // 100-byte file is read whole.
        int tailLength = (int)Math.Min(length, 22 + 65535);
        byte[] tail = new byte[tailLength];
        stream.Seek(-tailLength, System.IO.SeekOrigin.End);
        stream.ReadExactly(tail);
        int end = -1;
        // Scans backwards so the record nearest the end wins. A match only counts when its comment
        // length at offset 20 makes it end exactly at the file end, which passes over a signature
        // inside a comment. Example: a 100-byte tail with no comment has the record at 78, and 78
        // + 22 + 0 = 100.
        for (int pos = tailLength - 22; pos >= 0; pos--)
        {
            if (System.BitConverter.ToUInt32(tail, pos) != 101010256u)
            {
                continue;
            }
            if (pos + 22 + System.BitConverter.ToUInt16(tail, pos + 20) != tailLength)
            {
                continue;
            }
            end = pos;
            break;
        }
        if (end < 0)
        {
            return FileIssue.Unreadable;
        }
        // Offsets 10, 12 and 16 hold the total entry count, the directory size and the directory
        // offset.
        int entryCount = System.BitConverter.ToUInt16(tail, end + 10);
        uint directorySize = System.BitConverter.ToUInt32(tail, end + 12);
        uint directoryOffset = System.BitConverter.ToUInt32(tail, end + 16);
        // All-ones values mean the real figures live in ZIP64 records, so the archive is refused
        // as TooBig.
        if (entryCount == 0xFFFF || directorySize == 0xFFFFFFFFu || directoryOffset == 0xFFFFFFFFu)
        {
            return FileIssue.TooBig;
        }
        // A ZIP64 locator is 20 bytes long and sits right before the record. Its signature there
        // also refuses the archive.
        if (end >= 20 && System.BitConverter.ToUInt32(tail, end - 20) == 117853008u)
        {
            return FileIssue.TooBig;
        }
        // The sum is taken in long so it cannot wrap: 0xFFFFFFF0 + 0x20 would give 0x10 as uint.
        // The 64 MiB cap also keeps the int cast below in range.
        if (directorySize > 64 * 1024 * 1024 || (long)directoryOffset + directorySize > length)
        {
            return FileIssue.Unreadable;
        }
        byte[] directory = new byte[(int)directorySize];
        stream.Seek(directoryOffset, System.IO.SeekOrigin.Begin);
        stream.ReadExactly(directory);
        int offset = 0;
        // Each central header is at least 46 bytes and must start with its own signature, or the
        // archive is unreadable.
        for (int index = 0; index < entryCount; index++)
        {
            if (offset + 46 > directory.Length || System.BitConverter.ToUInt32(directory, offset) != 33639248u)
            {
                return FileIssue.Unreadable;
            }
            // Flag bits 0 and 6 mark encrypted entries.
            if ((System.BitConverter.ToUInt16(directory, offset + 8) & 0x41) != 0)
            {
                return FileIssue.Unreadable;
            }
            // The next header follows the name, the extra field and the comment, whose lengths sit
            // at offsets 28, 30 and 32.
            offset += 46 + System.BitConverter.ToUInt16(directory, offset + 28) + System.BitConverter.ToUInt16(directory, offset + 30) + System.BitConverter.ToUInt16(directory, offset + 32);
        }
        return null;
    }

    private static string EntryPath(System.IO.Compression.ZipArchiveEntry entry)
    {
        // All later checks, including directory detection by a trailing slash, see '/' as the only
        // separator.
        return entry.FullName.Replace('\\', '/');
    }

    /// <param name="maxBytes">
    /// Caps the archive size and the decompressed total, counted from the
    /// bytes moved rather than only the advertised Length.
    /// </param>
    public static FileIssue Extract(string archivePath, string destination, long maxBytes, int maxFiles)
    {
      FileIssue result;
      try
      {
        using System.IO.FileStream stream = new System.IO.FileStream(archivePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        // The archive's own size is capped before anything in it is read.
        if (stream.Length > maxBytes)
        {
          return FileIssue.TooBig;
        }
        {
          System.Nullable<FileIssue> issue = CheckDirectory(stream);
          if (issue != null)
          {
            result = issue.Value;
            return result;
          }
        }
        using System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, false);
        System.Collections.ObjectModel.ReadOnlyCollection<System.IO.Compression.ZipArchiveEntry> entries = archive.Entries;
        // This count includes directory entries; files alone are counted again below.
        if (entries.Count > maxFiles)
        {
          return FileIssue.TooManyFiles;
        }
        System.Collections.Generic.HashSet<string> paths = new System.Collections.Generic.HashSet<string>();
        System.Collections.Generic.HashSet<string> files = new System.Collections.Generic.HashSet<string>();
        long total = 0L;
        int fileCount = 0;
        foreach (System.IO.Compression.ZipArchiveEntry entry in entries)
        {
          string path = EntryPath(entry);
          bool isDirectory = path.EndsWith('/');
          // Any non-null result from PathGuard.Problem rejects the whole archive.
          if (global::Catalog.PathGuard.Problem(path) != null)
          {
            return FileIssue.UnsafePath;
          }
          // The upper 16 bits hold a Unix mode. Zero means none was recorded, and then the type
          // checks are skipped.
          uint mode = (uint)(entry.ExternalAttributes >>> 16);
          if (mode != 0u)
          {
            uint type = mode & 0xF000u;
            // 0xA000 is the symbolic link type.
            if (type == 0xA000u)
            {
              return FileIssue.Symlink;
            }
            if (type != 0x8000u && type != 16384) // S_IFREG, otherwise S_IFDIR
            {
              return FileIssue.UnsafePath;
            }
            // The mode's directory type and the trailing slash must agree in both directions.
            if (type == 16384 != isDirectory)
            {
              return FileIssue.UnsafePath;
            }
          }
          // Both advertised sizes of a directory entry must be zero.
          if (isDirectory)
          {
            if (entry.Length != 0)
            {
              return FileIssue.UnsafePath;
            }
            if (entry.CompressedLength != 0)
            {
              return FileIssue.UnsafePath;
            }
          }
          // Two entries with the same key from PathGuard.FileKey are refused, even a file and a
          // directory.
          if (!paths.Add(global::Catalog.PathGuard.FileKey(path)))
          {
            return FileIssue.UnsafePath;
          }
          if (!isDirectory)
          {
            files.Add(global::Catalog.PathGuard.FileKey(path));
            fileCount++;
            // Uses the advertised Length; the real byte count is checked again during extraction.
            total += entry.Length;
            if (fileCount > maxFiles)
            {
              return FileIssue.TooManyFiles;
            }
            if (total > maxBytes)
            {
              return FileIssue.TooBig;
            }
          }
        }
        // Refuses a file key that another path uses as a parent, cut at each '/'. Example: a file
        // "a/b" together with any entry "a/b/c".
        foreach (string seen in paths)
        {
          int slash = seen.IndexOf('/');
          while (slash >= 0)
          {
            if (files.Contains(seen.Substring(0, slash)))
            {
              return FileIssue.UnsafePath;
            }
            slash = seen.IndexOf('/', slash + 1);
          }
        }
        // This is the first write to disk, and every check above has already passed.
        Directory.CreateDirectory(destination);
        char separator;
        separator = Path.DirectorySeparatorChar;
        // The trailing separator keeps a sibling such as "dest2" from passing the prefix test for
        // "dest".
        string root = Path.GetFullPath(destination).TrimEnd(separator) + separator;
        long budget = maxBytes;
        foreach (System.IO.Compression.ZipArchiveEntry entry in entries)
        {
          string path = EntryPath(entry);
          // GetFullPath resolves "..", so the containment check sees the final location.
          string target = Path.GetFullPath(Path.Combine(root, path.Replace('/', separator)));
          if (!target.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
          {
            return FileIssue.UnsafePath;
          }
          if (path.EndsWith('/'))
          {
            Directory.CreateDirectory(target);
            continue;
          }
          Directory.CreateDirectory(Path.GetDirectoryName(target)!);
          uint crc = uint.MaxValue;
          long written = 0L;
          using Stream input = entry.Open();
          using System.IO.FileStream output = new System.IO.FileStream(target, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None);
          byte[] buffer = new byte[81920];
          int read;
          while ((read = input.Read(buffer)) > 0)
          {
            written += read;
            // budget is shared by all entries and counts real decompressed bytes, so an
            // understated Length cannot push the total past maxBytes.
            budget -= read;
            // An entry that produces more than its advertised Length stops at once.
            if (budget < 0 || written > entry.Length)
            {
              return FileIssue.TooBig;
            }
            crc = Crc32.UpdateCrc(crc, buffer, read);
            output.Write(buffer, 0, read);
          }
          // Short output or a CRC mismatch makes the archive Unreadable.
          if (written != entry.Length || (crc ^ uint.MaxValue) != entry.Crc32)
          {
            return FileIssue.Unreadable;
          }
        }
        return FileIssue.None;
      }
      catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException or System.NotSupportedException or System.UnauthorizedAccessException)
      {
        // Only these exception types become Unreadable; any other propagates to the caller.
        return FileIssue.Unreadable;
      }
    }
}

/// <summary>
/// Table-driven CRC-32 over the reflected polynomial 0xEDB88320.
/// </summary>
static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        uint[] table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                // Reflected form: shift right, and xor the polynomial when the bit shifted out was
                // set.
                value = (value & 1) != 0 ? 0xEDB88320u ^ value >> 1 : value >> 1;
            }
            table[index] = value;
        }
        return table;
    }

    /// <summary>
    /// Feeds <paramref name="count"/> bytes into a running value; callers
    /// start from 0xFFFFFFFF and invert the result.
    /// </summary>
    public static uint UpdateCrc(uint crc, byte[] data, int count)
    {
        for (int index = 0; index < count; index++)
        {
            // The low byte of the running value, xored with the data byte, picks the table entry.
            crc = Table[(crc ^ data[index]) & 255] ^ crc >> 8;
        }
        return crc;
    }
}

/// <summary>
/// Unlocks the build's developer overrides.
///
/// A key is a prefix followed by 71 bytes of Base32 under this file's own
/// alphabet; whitespace, dashes and case are ignored. The first seven bytes
/// are signed with Ed25519 and checked against the embedded public key.
/// When no key verifies, the caller's own toggle decides.
/// </summary>
internal static class KeyVerifier
{
    /// <summary>
    /// Stays 0 until the first locked result has been reported, and is shared by every caller.
    /// </summary>
    private static int _logged;

    /// <summary>
    /// Logs once, the first time nothing unlocks, so that a locked build
    /// can be told apart from one whose key did not take.
    /// </summary>
    public static bool Verify(System.Func<System.Collections.Generic.IReadOnlyList<string>> readKeys, System.Func<bool> fallback, System.Action<string>? log = null)
    {
        bool unlocked = false;
        try
        {
            List<byte[]> publicKeys = [
                KeyPart.Zip(KeyMask, (part, mask) => (byte)(part ^ mask)).ToArray()
            ];
            foreach (string key in readKeys())
            {
                // Input is upper-cased first, so lower-case symbols in FT or Ft could never match.
                string normalized = new string(key.ToUpperInvariant().Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());
                if (!normalized.StartsWith(Resources.Messages.FT(), System.StringComparison.Ordinal))
                {
                    continue;
                }
                // 71 bytes are 568 bits, so the body needs at least 114 symbols (570 bits); the
                // two spare bits are dropped.
                byte[] payload = new byte[71];
                int count = 0, bits = 0, buffer = 0;
                bool valid = true;
                // The body starts at the fourth character, so the FT prefix must stay three
                // characters long.
                string body = normalized[3..];
                for (int index = 0; index < body.Length; index++)
                {
                    char symbol = body[index];
                    int value = Resources.Messages.Ft().IndexOf(symbol);
                    // A character outside the alphabet, or one that would
                    // spill past the last byte, rejects the key.
                    if (value < 0 || bits + 5 >= 8 && count == 71)
                    {
                        valid = false;
                        break;
                    }
                    buffer = (buffer << 5) | value;
                    bits += 5;
                    if (bits >= 8)
                    {
                        payload[count++] = (byte)((buffer >> (bits - 8)) & 0xFF);
                        bits -= 8;
                    }
                    // Keeps only the bits not yet emitted, so buffer stays below 2^12 and cannot
                    // overflow.
                    buffer &= (1 << bits) - 1;
                }
                // A first byte below 2 rejects the key before any signature check.
                if (!valid || count != 71 || payload[0] < 2)
                {
                    continue;
                }
                // The signed message is "VCB1" plus the first seven payload bytes, 11 bytes in
                // all. The remaining 64 bytes are the signature: 7 + 64 = 71.
                byte[] message = new byte[11];
                "VCB1"u8.CopyTo(message);
                Array.Copy(payload, 0, message, 4, 7);
                byte[] signature = payload[7..];
                foreach (byte[] publicKey in publicKeys)
                {
                    byte[] tampered = (byte[])message.Clone();
                    tampered[^1] ^= 1; // reject anything that is not this exact value
                    // Ed25519 public keys are 32 bytes, and Zip yields only as many bytes as the
                    // shorter half.
                    if (publicKey.Length == 32
                        && Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length)
                        && !Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, tampered, 0, tampered.Length))
                    {
                        unlocked = true;
                        break;
                    }
                }
                if (unlocked)
                {
                    break;
                }
            }
            // The fallback is consulted only when no key verified.
            if (!unlocked)
            {
                unlocked = fallback();
            }
        }
        catch
        {
            // Any exception, including one from readKeys or fallback, locks the build, and the
            // fallback is not consulted after one.
            unlocked = false;
        }
        // Exchange makes the log happen once across threads. The flag is claimed even when log is
        // null, so a later call that passes a log writes nothing.
        if (!unlocked && Interlocked.Exchange(ref _logged, 1) == 0 && log != null)
        {
            log(Resources.Messages.ld());
        }
        return unlocked;
    }

    // The public key is stored as two halves that are combined at runtime.
    private static readonly byte[] KeyPart =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];
    private static readonly byte[] KeyMask =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];
}
