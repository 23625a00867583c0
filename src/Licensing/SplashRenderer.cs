/*
 * Draws a frame with two centered lines of text on a dark grey background and returns it as NV12.
 * The frame is a full-resolution luma plane followed by a half-resolution plane of interleaved Cb
 * and Cr bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Licensing;

internal static class SplashRenderer
{
    public static byte[] RenderFrame(int width = 1280, int height = 720)
    {
        using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(0x2B, 0x2B, 0x2B));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var title = new Font(Resources.Messages.my(), 54, FontStyle.Regular, GraphicsUnit.Pixel);
            using var body = new Font(Resources.Messages.mZ(), 30, FontStyle.Regular, GraphicsUnit.Pixel);
            g.DrawString(Resources.Messages.mz(), title, Brushes.White, new RectangleF(0, height * 0.34f, width, 80), fmt);
            using (var grey = new SolidBrush(Color.FromArgb(0xE0, 0xE0, 0xE0)))
                g.DrawString(Resources.Messages.NA(), body, grey, new RectangleF(0, height * 0.34f + 90, width, 50), fmt);
        }

        // LockBits exposes the pixel memory for ConvertToYuv, and the finally block releases it
        // even if conversion throws.
        var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { return ConvertToYuv(data.Scan0, data.Stride, width, height); }
        finally { bmp.UnlockBits(data); }
    }

    public static unsafe byte[] ConvertToYuv(nint bgra, int stride, int width, int height)
    {
        // Y takes width*height bytes and UV half that again; 1280x720 gives 921600 + 460800 =
        // 1382400.
        var nv12 = new byte[width * height * 3 / 2];

        var p = (byte*)bgra;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var px = p + (long)y * stride + x * 4;
            // BT.601 limited-range luma uses integer weights scaled by 256; memory order is B, G,
            // R, A, so px[2] is red.
            nv12[y * width + x] = (byte)(16 + ((66 * px[2] + 129 * px[1] + 25 * px[0] + 128) >> 8));
        }

        for (var y = 0; y < height; y += 2)
        for (var x = 0; x < width; x += 2)
        {
            // Each 2x2 block is averaged into one Cb/Cr pair, written at row y/2 of the chroma
            // plane, whose rows are width bytes long.
            var blue = 0; var green = 0; var red = 0;
            for (var r = 0; r < 2; r++)
            for (var c = 0; c < 2; c++)
            {
                var px = p + (long)(y + r) * stride + (x + c) * 4;
                red += px[2]; green += px[1]; blue += px[0];
            }
            blue /= 4; green /= 4; red /= 4;
            var index = width * height + (y / 2) * width + x;
            nv12[index] = (byte)(128 + ((-38 * red - 74 * green + 112 * blue + 128) >> 8));
            nv12[index + 1] = (byte)(128 + ((112 * red - 94 * green - 18 * blue + 128) >> 8));
        }

        return nv12;
    }
}
