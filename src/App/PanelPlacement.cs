namespace App;

internal static class PanelPlacement
{
    public const double EdgeDip = 16;

    // Until a place is saved, the panel goes to the top right of the work area, 16 dp from the edges.
    public static (int x, int y) GetAnchorPosition(NativeMethods.Rect wa, double s, int width)
    {
        // s=1.5 gives a 24 px edge; right=1920 and width=552 put x at 1344.
        var e = (int)Math.Round(EdgeDip * s);
        return (wa.right - e - width, wa.top + e);
    }

    // Pulls the position back so the panel stays inside the work area.
    public static (int x, int y) ClampToWorkArea(int x, int y, NativeMethods.Rect wa, int w, int h)
    {
        // Max keeps the upper bound at or above the lower one, as Math.Clamp requires, so
        // oversized views pin to the left and top.
        return (Math.Clamp(x, wa.left, Math.Max(wa.left, wa.right - w)),
            Math.Clamp(y, wa.top, Math.Max(wa.top, wa.bottom - h)));
    }
}
