using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rect = App.NativeMethods.Rect;

namespace App2;

/// <summary>
/// Makes an icon appear in the notification area.
/// </summary>
sealed class TrayIcon : IDisposable
{
    /// <summary>WM_APP + 0x14.</summary>
    public const uint CallbackMessage = 0x8014;

    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NotifyIconVersion_4 = 4;

    /// <summary>NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP.</summary>
    private const uint Message_Modify = 0x01 | 0x02 | 0x04 | 0x80;

    private readonly nint _hwnd;
    private readonly uint _id = 1;

    internal static readonly int[] Sizes = [16, 20, 24, 32, 40, 48];
    public const nint TimerId = 32002;

    private nint _icon;
    private bool _added;
    private bool _timer;
    private bool _dark;
    private (int Size, bool Dark) _drawnFor;
    private readonly Animation _frames = new();
    private string _look = "", _tip = "";

    /// <summary>
    /// The pixels per state and frame, drawn once for the current size and theme.
    /// </summary>
    private readonly Dictionary<(PresentationState State, int Frame), uint[]> _drawn = new();

    public TrayIcon(nint hwnd) => _hwnd = hwnd;

    /// <summary>
    /// Shows a state, starting or stopping the animation timer when the state changes.
    /// </summary>
    public void Show(PresentationState state, bool dark, string tip)
    {
        _dark = dark;

        // The timer is only touched when the state changes; the same state again just repaints.
        if (_frames.Set(state))
        {
            var playing = _frames.Animating;

            if (playing && !_timer)
                _timer = App.NativeMethods.SetTimer(_hwnd, TimerId, 300, 0) != 0;
            else if (!playing && _timer)
            {
                NativeMethods.KillTimer(_hwnd, TimerId);
                _timer = false;
            }
        }

        Repaint(tip);
    }

    /// <summary>One step along a state that moves, nothing for one that holds.</summary>
    public void Advance()
    {
        if (_frames.Advance())
            Repaint(_tip);
        else if (_timer)
        {
            NativeMethods.KillTimer(_hwnd, TimerId);
            _timer = false;
        }
    }

    /// <summary>Makes the next show add the icon again.</summary>
    public void Recreate()
    {
        // Clearing _look forces a new icon handle, and clearing _added makes the next repaint send
        // NIM_ADD.
        _added = false;
        _look = "";
    }

    private void Repaint(string tip)
    {
        var dpi = NativeMethods.GetDpiForWindow(_hwnd);
        if (dpi == 0) dpi = 96;

        // The icon is rebuilt only when look changes; a new tip alone needs no new icon.
        var look = $"{_frames.State}:{_frames.Frame}:{_dark}:{dpi}";
        if (look == _look && tip == _tip && _added)
            return;

        if (look != _look)
        {
            var size = Math.Max(16, NativeMethods.GetSystemMetricsForDpi(49, dpi));
            var gone = _icon;

            using (var bitmap = BitmapOf(Pixels(size), size))
                _icon = bitmap.GetHicon();

            // The old handle is destroyed only after the new one exists, so _icon always holds a
            // live one.
            if (gone != 0) NativeMethods.DestroyIcon(gone);
        }

        _look = look;
        _tip = tip;

        var data = CreateIconData(Message_Modify);
        if (!_added)
        {
            // If NIM_ADD fails, _added stays false and the next repaint tries to add again.
            _added = NativeMethods.Shell_NotifyIconW(NIM_ADD, ref data);
            data.uVersion = NotifyIconVersion_4;
            NativeMethods.Shell_NotifyIconW(NIM_SETVERSION, ref data);
        }
        else
        {
            NativeMethods.Shell_NotifyIconW(NIM_MODIFY, ref data);
        }
    }

    /// <summary>
    /// Of one state and one frame at one size, the cache is cleared when the size or theme changes.
    /// </summary>
    private uint[] Pixels(int size)
    {
        // A change of size or theme drops every cached frame, since each was drawn for the old
        // pair.
        if (_drawnFor != (size, _dark))
        {
            _drawn.Clear();
            _drawnFor = (size, _dark);
        }

        var key = (_frames.State, _frames.Frame);

        return _drawn.TryGetValue(key, out var drawn)
            ? drawn
            : _drawn[key] = IconRenderer.RenderPixels(key.State, key.Frame, size, _dark);
    }

    /// <summary>
    /// Where the taskbar put the icon, or <c>null</c>.
    /// </summary>
    public Rect? Position()
    {
        var info = new NativeMethods.NotifyIconIdentifier
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NotifyIconIdentifier>(),
            hWnd = _hwnd,
            uID = _id
        };

        return NativeMethods.Shell_NotifyIconGetRect(ref info, out var rect) == 0 ? rect : null;
    }

    private NativeMethods.NotifyIconData CreateIconData(uint flags)
    {
        // szTip is cut to 127 characters, leaving room for the terminator in its 128-character
        // field.
        return new NativeMethods.NotifyIconData
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NotifyIconData>(),
            hWnd = _hwnd,
            uID = _id,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = _tip.Length > 127 ? _tip[..127] : _tip,
            szInfo = "",
            szInfoTitle = ""
        };
    }

    public void Dispose()
    {
        if (_timer) { NativeMethods.KillTimer(_hwnd, TimerId); _timer = false; }

        if (_added)
        {
            var data = CreateIconData(0);
            NativeMethods.Shell_NotifyIconW(NIM_DELETE, ref data);
            _added = false;
        }

        // The handle is destroyed last, after the shell has been told to remove the icon.
        if (_icon != 0) { NativeMethods.DestroyIcon(_icon); _icon = 0; }
    }

    /// <summary>A 32bpp ARGB bitmap of the pixels, row by row.</summary>
    internal static unsafe Bitmap BitmapOf(uint[] pixels, int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

        try
        {
            // Each row starts at Scan0 + row * Stride, so padding in the bitmap is skipped; pixels
            // needs size * size values.
            for (var row = 0; row < size; row++)
                pixels.AsSpan(row * size, size).CopyTo(new Span<uint>((void*)(data.Scan0 + row * data.Stride), size));
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }
}

/// <summary>Which state is playing, and how far along its frames.</summary>
sealed class Animation
{
    public PresentationState State { get; private set; } = PresentationState.Paused;
    public int Frame { get; private set; }

    /// <summary>Whether the state has more than one frame.</summary>
    public bool Animating => IconRenderer.StepCount(State) > 1;

    /// <summary>
    /// _set lets the first set report a change even for Paused, the initial State.
    /// </summary>
    private bool _set;

    public bool Set(PresentationState next)
    {
        if (_set && next == State) return false;

        _set = true;
        State = next;
        Frame = 0;
        return true;
    }

    public bool Advance()
    {
        if (!Animating) return false;

        // Wraps to 0 after the last step, e.g. with 4 steps: 0, 1, 2, 3, 0.
        Frame = (Frame + 1) % IconRenderer.StepCount(State);
        return true;
    }
}
