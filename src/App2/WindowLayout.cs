using Rect = App.NativeMethods.Rect;

namespace App2;

/// <summary>Restores the main window where it was, kept on the monitor it opens on.</summary>
internal static class WindowLayout
{
    private static int Px(double dip, uint dpi) => (int)Math.Ceiling(dip * dpi / 96d);

    /// <summary>The rectangle to open at and whether to open maximized.</summary>
    public static (Rect, bool openMax) ComputeRestoredBounds(WindowState? saved, Rect work, uint dpi, double wDip, double hDip, double minW, double minH)
    {
        int minWidth = Px(minW, dpi), minHeight = Px(minH, dpi);
        if (saved is not { Width: > 0, Height: > 0 })
        {
            int w = Math.Min(Px(wDip, dpi), work.right - work.left), h = Math.Min(Px(hDip, dpi), work.bottom - work.top);
            int x = work.left + (work.right - work.left - w) / 2, y = work.top + (work.bottom - work.top - h) / 2;
            return (new Rect { left = x, top = y, right = x + w, bottom = y + h }, false);
        }
        // A size saved on a monitor of another scale keeps its size in DIP.
        double ratio = saved.Dpi > 0 ? (double)dpi / saved.Dpi : 1d;
        var rect = new Rect { left = saved.X, top = saved.Y, right = saved.X + (int)Math.Round(saved.Width * ratio), bottom = saved.Y + (int)Math.Round(saved.Height * ratio) };
        return (ClampToMonitor(rect, work, minWidth, minHeight), saved.Maximized);
    }

    /// <summary>The state to save; a maximized window keeps the rectangle it will restore to.</summary>
    public static WindowState CreateSavedState(WindowState? previous, bool zoomed, Rect rect, uint dpi) =>
        zoomed && previous != null
            ? previous with { Maximized = true }
            : new WindowState(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top, zoomed, dpi);

    /// <summary>The rectangle at least the minimum size, no larger than the work area, and moved inside it.</summary>
    public static Rect ClampToMonitor(Rect rect, Rect work, int minWidth, int minHeight)
    {
        int workW = work.right - work.left, workH = work.bottom - work.top;
        int w = Math.Min(Math.Max(rect.right - rect.left, minWidth), workW);
        int h = Math.Min(Math.Max(rect.bottom - rect.top, minHeight), workH);
        int x = Math.Clamp(rect.left, work.left, work.right - w), y = Math.Clamp(rect.top, work.top, work.bottom - h);
        return new Rect { left = x, top = y, right = x + w, bottom = y + h };
    }
}
