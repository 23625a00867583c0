/*
 * Reads an image's width and height from the header of its file. ReadImageSize reads up to 64 KB
 * and passes it to ParseImageSize. ParseImageSize picks PNG, JPEG or WebP by their signature
 * bytes, and Jpeg walks the JPEG marker chain. Anything unrecognised, too short or unreadable
 * gives null.
 */
namespace Catalog;

/// <summary>Probes an image's intrinsic size from its own header — a 64 KB read.</summary>
internal static class ImageSizeReader
{
    public const int MaxSide = 8192;

    private const int HeadLen = 65536;

    /// <summary>Width and height from PNG, JPEG, or WebP; <c>null</c> otherwise.</summary>
    public static (int W, int H)? ReadImageSize(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            byte[] b = new byte[HeadLen];
            // Only the n bytes actually read are parsed, so a short file yields a short span.
            int n = fs.Read(b, 0, b.Length);
            return ParseImageSize(new ReadOnlySpan<byte>(b, 0, n));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static (int W, int H)? ParseImageSize(ReadOnlySpan<byte> b)
    {
        // The PNG IHDR chunk holds width and height big-endian at offsets 16 and 20.
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return (ReadUInt32BigEndian(b, 16), ReadUInt32BigEndian(b, 20));
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8) return Jpeg(b);
        if (b.Length >= 30 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50)
        {
            if (b[12] == 0x56 && b[13] == 0x50 && b[14] == 0x38 && b[15] == 0x58) return (1 + ReadUInt24LittleEndian(b, 24), 1 + ReadUInt24LittleEndian(b, 27));     // VP8X
            // A VP8 lossy frame stores a 14-bit little-endian width and height, and the mask drops
            // the top two scale bits.
            if (b[12] == 0x56 && b[13] == 0x50 && b[14] == 0x38 && b[15] == 0x20) return ((b[26] | b[27] << 8) & 0x3FFF, (b[28] | b[29] << 8) & 0x3FFF);
            if (b[12] == 0x56 && b[13] == 0x50 && b[14] == 0x38 && b[15] == 0x4C)
            {
                // Bits 0 to 13 hold width minus 1 and bits 14 to 27 hold height minus 1, so v =
                // 0x3FC07F gives 128 by 256.
                uint v = (uint)(b[21] | b[22] << 8 | b[23] << 16 | b[24] << 24);
                return ((int)(v & 0x3FFF) + 1, (int)((v >> 14) & 0x3FFF) + 1);
            }
        }
        return null;
    }

    private static int ReadUInt32BigEndian(ReadOnlySpan<byte> b, int p) => b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3];

    // JPEG carries dimensions only in a SOF segment, which follows an arbitrary marker chain.
    private static (int W, int H)? Jpeg(ReadOnlySpan<byte> b)
    {
        int p = 2;
        while (p + 9 < b.Length)
        {
            if (b[p] != 0xFF) { p++; continue; }
            int m = b[p + 1];
            if (m == 0xFF) { p++; continue; }                                                       // fill byte
            if (m is 0xD8 or >= 0xD0 and <= 0xD7 or 0x01) { p += 2; continue; }    // standalone
            int len = b[p + 2] << 8 | b[p + 3];
            // SOF0 to SOF15 are taken, except C4, C8 and CC, which share that range but are not
            // frame headers.
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (b[p + 7] << 8 | b[p + 8], b[p + 5] << 8 | b[p + 6]);     // SOFn: H then W
            // A length below 2 would not move p forward, so the walk stops here.
            if (len < 2) return null;
            // The length includes its own two bytes, so an APP0 at p = 2 with len 16 moves p to
            // 20.
            p += 2 + len;
        }
        return null;
    }

    // 24-bit little-endian value.
    private static int ReadUInt24LittleEndian(ReadOnlySpan<byte> b, int p) => b[p] | b[p + 1] << 8 | b[p + 2] << 16;
}
