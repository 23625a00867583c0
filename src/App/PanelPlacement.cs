namespace App;

internal static class PanelPlacement
{
    public const double EdgeDip = 16;

    // 置き場が未確定のうちは作業領域の右上（端から 16dp）へ置く。
    public static (int x, int y) GetAnchorPosition(NativeMethods.Rect wa, double s, int width)
    {
        // s=1.5 gives a 24 px edge; right=1920 and width=552 put x at 1344.
        var e = (int)Math.Round(EdgeDip * s);
        return (wa.right - e - width, wa.top + e);
    }

    // 作業領域からはみ出さないよう位置を引き戻す。
    public static (int x, int y) ClampToWorkArea(int x, int y, NativeMethods.Rect wa, int w, int h)
    {
        // Max keeps the upper bound at or above the lower one, as Math.Clamp requires, so
        // oversized views pin to the left and top.
        return (Math.Clamp(x, wa.left, Math.Max(wa.left, wa.right - w)),
            Math.Clamp(y, wa.top, Math.Max(wa.top, wa.bottom - h)));
    }
}
