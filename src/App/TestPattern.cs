namespace App;

/// <summary>
/// Writes the frames of the frame-rate loop: a grey NV12 picture with a white bar that moves one
/// step a frame, so a viewer sees that frames arrive and in order.
/// </summary>
internal sealed class TestPattern
{
    private const int BarWidth = 16;

    public unsafe void Write(nint buffer, ulong sequence)
    {
        byte* y = (byte*)buffer;
        int bar = (int)(sequence * 8 % FrameHeader.Width);
        for (int row = 0; row < FrameHeader.Height; row++)
        {
            var line = new Span<byte>(y + row * FrameHeader.Width, FrameHeader.Width);
            line.Fill(128);
            line.Slice(bar, Math.Min(BarWidth, FrameHeader.Width - bar)).Fill(235);
        }
        // Neutral chroma for the whole picture.
        new Span<byte>(y + FrameHeader.Width * FrameHeader.Height, FrameHeader.Width * FrameHeader.Height / 2).Fill(128);
    }
}
