using System;

namespace App
{
    /// <summary>
    /// Layout of the 80-byte header that precedes each 1280x720 frame on
    /// the frame wire.
    /// </summary>
    internal static class FrameHeader
    {
        /// <summary>
        /// Frame is 1280 × 720 × 3 / 2 = 1,382,400 bytes, so a message is 1,382,480.
        /// </summary>
        public const int HeaderBytes = 80;

        public const uint Magic = 0x3146_4256;

        public const uint Version = 3;

        public const int Width = 1280;
        public const int Height = 720;

        /// <summary>12 bits per pixel.</summary>
        public const int FrameBytes = Width * Height * 3 / 2;

        /// <summary>Header plus frame.</summary>
        public const int FrameMessageBytes = HeaderBytes + FrameBytes;

        /// <summary>Clears the header at <paramref name="buffer"/> and fills in its fields.</summary>
        public static unsafe void WriteHeader(byte* buffer, ulong sequence, long firstTime, long secondTime, bool firstFlag, bool secondFlag, uint tag)
        {
            // Bytes 56–71 are never written. The clear keeps them zero instead of left over from
            // an earlier frame.
            new Span<byte>(buffer, HeaderBytes).Clear();
            // The buffer must hold at least 80 bytes. Fields are native-endian uint at offset 4·i,
            // with longs at 32, 40 and 48.
            uint* fields = (uint*)buffer;
            fields[0] = Magic;
            fields[1] = Version;
            fields[2] = Width;
            fields[3] = Height;
            fields[4] = 1280;
            fields[5] = 3;
            fields[6] = 1;
            fields[7] = firstFlag ? 1u : 0u;
            *(long*)(buffer + 32) = (long)sequence;
            *(long*)(buffer + 40) = firstTime;
            *(long*)(buffer + 48) = secondTime;
            fields[18] = secondFlag ? 1u : 0u;
            fields[19] = tag;
        }
    }
}
