namespace RemoteDesktop.Core.Codec;

/// <summary>
/// Moves one rectangle of a BGRA frame to its new place, the same way on the encoder's reference
/// state and on the decoder's canvas, so both change alike.
/// </summary>
public static class ScreenShiftDetector
{
    /// <summary>
    /// Copies <paramref name="copy"/> in place. Source and destination may overlap; a copy that
    /// leaves the frame (a packet from another size, say) is ignored.
    /// </summary>
    public static void Apply(byte[] bgra, CopyRect copy, int width, int height)
    {
        if (copy.Width <= 0 || copy.Height <= 0
            || copy.SrcX < 0 || copy.SrcY < 0 || copy.DstX < 0 || copy.DstY < 0
            || copy.SrcX + copy.Width > width || copy.DstX + copy.Width > width
            || copy.SrcY + copy.Height > height || copy.DstY + copy.Height > height
            || bgra.Length < width * height * 4)
        {
            return;
        }

        int rowBytes = copy.Width * 4;
        // Moving down, the bottom row goes first so no source row is overwritten before it is
        // read; within a row Buffer.BlockCopy copies overlapping ranges correctly.
        bool bottomUp = copy.DstY > copy.SrcY;
        for (int i = 0; i < copy.Height; i++)
        {
            int row = bottomUp ? copy.Height - 1 - i : i;
            Buffer.BlockCopy(bgra, ((copy.SrcY + row) * width + copy.SrcX) * 4,
                bgra, ((copy.DstY + row) * width + copy.DstX) * 4, rowBytes);
        }
    }
}
