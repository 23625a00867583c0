using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace App;

/// <summary>
/// The virtual camera's frame buffer: a file mapping the camera's media source creates and reads.
/// It holds a <see cref="FrameHeader"/>, one NV12 frame, then what the camera writes back: when it
/// last pulled a frame (UTC ticks) and its rate in hundredths of a frame a second.
/// </summary>
internal sealed unsafe class FrameSource : IDisposable
{
    private const int PulledAtOffset = FrameHeader.FrameMessageBytes, RateOffset = PulledAtOffset + 8;
    public const int MapBytes = RateOffset + 8;

    /// <summary>Where the camera's media source keeps the mapping.</summary>
    public static string MapPath => Licensing.AppConfig.CombinePath("camera.frames");

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _base;
    private ulong _sequence;
    private long _presentedAt = Stopwatch.GetTimestamp();
    private bool _locked, _paused;

    /// <summary>The language the camera draws its own cards in.</summary>
    public uint Lang { get; set; }

    private FrameSource(MemoryMappedFile file)
    {
        _file = file;
        _view = file.CreateViewAccessor(0, MapBytes, MemoryMappedFileAccess.ReadWrite);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _base = p + _view.PointerOffset;
    }

    /// <summary>
    /// Opens the camera's buffer, or null while no camera is there. <paramref name="error"/> names
    /// the buffer when it opens, tells why it couldn't, and is <c>Strings.Empty()</c> when there
    /// is simply no camera yet.
    /// </summary>
    public static FrameSource? Open(out string error, bool locked, byte[]? card)
    {
        error = Resources.Strings.Empty();
        if (!File.Exists(MapPath)) return null;
        try
        {
            var stream = new FileStream(MapPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (stream.Length < MapBytes)
            {
                stream.Dispose();
                error = MapPath + ": " + stream.Length + " < " + MapBytes;
                return null;
            }
            var source = new FrameSource(MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false));
            source.SetLocked(locked, card);
            error = MapPath;
            return source;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>A language tag as the camera reads it: its first two letters, lower case.</summary>
    public static uint ParseLanguage(string lang)
    {
        var t = (lang ?? "").ToLowerInvariant();
        return t.Length < 2 ? 0u : t[0] | (uint)t[1] << 8;
    }

    /// <summary>Where the next NV12 frame is written.</summary>
    public nint GetBuffer() => (nint)(_base + FrameHeader.HeaderBytes);

    /// <summary>Hands the frame in the buffer to the camera.</summary>
    public void Present()
    {
        FrameHeader.WriteHeader(_base, ++_sequence, Stopwatch.GetTimestamp(), DateTime.UtcNow.Ticks, _locked, _paused, Lang);
        Volatile.Write(ref _presentedAt, Stopwatch.GetTimestamp());
    }

    /// <summary>Shows the locked card in place of frames, or goes back to frames.</summary>
    public void SetLocked(bool locked, byte[]? card)
    {
        _locked = locked;
        if (locked && card != null)
            fixed (byte* c = card)
                Buffer.MemoryCopy(c, _base + FrameHeader.HeaderBytes, FrameHeader.FrameBytes, Math.Min(card.Length, FrameHeader.FrameBytes));
        Present();
    }

    /// <summary>Tells the camera to hold its last frame.</summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        Present();
    }

    /// <summary>The rate the camera pulls frames at, or null before it reports one.</summary>
    public double? GetRate() => *(int*)(_base + RateOffset) is var rate and > 0 ? rate / 100d : null;

    /// <summary>Seconds since the camera last pulled a frame, or null if it never has.</summary>
    public double? Age() => *(long*)(_base + PulledAtOffset) is var at and > 0 ? (DateTime.UtcNow.Ticks - at) / (double)TimeSpan.TicksPerSecond : null;

    /// <summary>Seconds since this program last handed over a frame.</summary>
    public double SecondsSinceFrame() => Stopwatch.GetElapsedTime(Volatile.Read(ref _presentedAt)).TotalSeconds;

    public void Dispose()
    {
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _file.Dispose();
    }
}
