/*
 * Overlays a fixed pale matte on 1280×720 frames whose source origin is Foreign and returns all
 * other frames unchanged. The matte is built once, on first use.
 */
using SceneHost;

namespace Licensing;

internal sealed class VeilRenderer
{
    public const int Width = 1280, Height = 720;
    private readonly bool _wash;
    private readonly byte[][] _pool = new byte[2][];
    private int _next;

    public VeilRenderer(SourceOrigin nation) => _wash = nation == SourceOrigin.Foreign;

    public byte[] ApplyVeil(byte[] buf, bool console = false)
    {
        if (!_wash || console)
        {
            return buf;
        }
        // The two buffers alternate, so a returned array is not overwritten until two calls later.
        // Both buffers are sized from the first frame seen, which must hold the luma plane plus a
        // half-height chroma plane, 1,382,400 bytes.
        var dst = _pool[_next] ??= new byte[buf.Length];
        _next ^= 1;
        Blend(buf, dst, Value.Value);
        return dst;
    }

    private static byte[] BuildMatte()
    {
        var v = new byte[Width * Height];
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                // Diagonal stripes 40 pixels wide out of every 104, at strength 0.55, fade with
                // distance r from the centre: zero below 0.58, full above 0.9 and linear in
                // between, so r = 0.74 keeps half.
                var l = (x + y) % 104 < 40 ? 0.55 : 0.0;
                var dx = (x - 640) / 204.8;
                var dy = (y - 345.59999999999997) / 180.0;
                var r = Math.Sqrt(dx * dx + dy * dy);
                l *= r < 0.58 ? 0.0 : r > 0.9 ? 1.0 : (r - 0.58) / 0.32;
                v[y * Width + x] = (byte)Math.Round(l * 255);
            }
        }
        return v;
    }

    private static readonly Lazy<byte[]> Value = new(BuildMatte);

    /// <summary>
    /// Blends toward the wash instead of removing anything, so there is never a moment with nothing on screen.
    /// </summary>
    private static void Blend(byte[] src, byte[] dst, byte[] v)
    {
        const int n = Width * Height;
        for (var i = 0; i < n; i++)
        {
            int m = v[i], s = src[i];
            // Luma moves toward 235 in proportion to m/255, with rounding: s = 100 and m = 140
            // give 100 + (135·140 + 127)/255 = 174.
            dst[i] = m == 0 ? (byte)s : (byte)(s + ((235 - s) * m + 127) / 255);
        }
        for (var yy = 0; yy < Height / 2; yy++)
        {
            for (var xx = 0; xx < Width / 2; xx++)
            {
                // Each chroma byte pair uses the matte value at the top-left pixel of its 2×2
                // block and is pulled toward 128.
                int m = v[yy * 2 * Width + xx * 2];
                var o = n + yy * Width + xx * 2;
                if (m == 0)
                {
                    dst[o] = src[o];
                    dst[o + 1] = src[o + 1];
                    continue;
                }
                dst[o] = (byte)(src[o] + ((128 - src[o]) * m + 127) / 255);
                dst[o + 1] = (byte)(src[o + 1] + ((128 - src[o + 1]) * m + 127) / 255);
            }
        }
    }
}
