namespace RemoteDesktop.Core.Video;

/// <summary>
/// BGRA to NV12. The encoder takes NV12; the picture arrives in 8-bit BGRA.
/// Y per pixel, then interleaved U,V per 2x2 block, BT.601 studio range (16-235).
/// </summary>
public static class Nv12
{
    /// <summary>NV12 needs width*height*1.5 bytes. Width and height even.</summary>
    public static int Size(int width, int height) => width * height * 3 / 2;

    /// <summary>
    /// Converts row by row: the source has padding at the end of a row, the destination does not;
    /// stride is the source's, the destination takes <paramref name="width"/> bytes a row.
    /// Chroma averages the four pixels of each 2x2 block.
    /// </summary>
    public static void FromBgra(ReadOnlySpan<byte> bgra, int stride, int width, int height, Span<byte> nv12)
    {
        // The Y plane comes first, with width*height bytes, then the interleaved UV plane with
        // half as many rows of width bytes each. For 1280x720 that is 921,600 plus 460,800, or
        // 1,382,400 bytes, which equals Size.
        var yPlane = nv12[..(width * height)];
        var uvPlane = nv12[(width * height)..];
        for (int y = 0; y < height; y++)
        {
            // The stride may exceed width*4. Only the first width*4 bytes of each source row are
            // read.
            var src = bgra.Slice(y * stride, width * 4);
            var row = yPlane.Slice(y * width, width);
            for (int x = 0; x < width; x++)
            {
                int b = src[x * 4], g = src[x * 4 + 1], r = src[x * 4 + 2];
                // These are BT.601 coefficients scaled by 256, and +128 rounds before the shift.
                // Black maps to 16. White gives (220*255+128)>>8 = 219, then +16 = 235.
                row[x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            }
        }
        // Width and height must be even. Each step reads row y+1 and the pixel at x+1.
        for (int y = 0; y < height; y += 2)
        {
            var srcTop = bgra.Slice(y * stride, width * 4);
            var srcBottom = bgra.Slice((y + 1) * stride, width * 4);
            // Each row of interleaved chroma serves two picture rows and holds width/2 pairs.
            var uvRow = uvPlane.Slice((y / 2) * width, width);
            for (int x = 0; x < width; x += 2)
            {
                int p = x * 4;
                // The +2 rounds the mean of the four pixels to nearest instead of down.
                int r = (srcTop[p] + srcTop[p + 4] + srcBottom[p] + srcBottom[p + 4] + 2) >> 2;
                int g = (srcTop[p + 1] + srcTop[p + 5] + srcBottom[p + 1] + srcBottom[p + 5] + 2) >> 2;
                int b = (srcTop[p + 2] + srcTop[p + 6] + srcBottom[p + 2] + srcBottom[p + 6] + 2) >> 2;
                // The +128 centres chroma so that zero colour difference is stored as 128.
                uvRow[x] = (byte)(((-38 * b - 74 * g + 112 * r + 128) >> 8) + 128);
                uvRow[x + 1] = (byte)(((112 * b - 94 * g - 18 * r + 128) >> 8) + 128);
            }
        }
    }

    /// <summary>
    /// Inverse of <see cref="FromBgra"/>; the same BT.601 studio-range matrix inverted.
    /// </summary>
    public static void ToBgra(ReadOnlySpan<byte> nv12, int width, int height, Span<byte> bgra)
    {
        var yPlane = nv12[..(width * height)];
        var uvPlane = nv12[(width * height)..];
        for (int y = 0; y < height; y++)
        {
            var row = yPlane.Slice(y * width, width);
            var uvRow = uvPlane.Slice((y / 2) * width, width);
            // The output is tightly packed at width*4 bytes per row, with no stride.
            var dst = bgra.Slice(y * width * 4, width * 4);
            for (int x = 0; x < width; x++)
            {
                // 298/256 expands studio range back to full range. Y=16 gives 0, and Y=235 gives
                // (298*219+128)>>8 = 255.
                int c = 298 * (row[x] - 16);
                // Two neighbouring pixels share one U,V pair at the even index x & ~1. The
                // following byte holds V.
                int d = uvRow[x & ~1] - 128;
                int e = uvRow[(x & ~1) + 1] - 128;
                // Chroma can push results outside 0..255, so each channel is clamped.
                dst[x * 4] = Clip((c + 516 * d + 128) >> 8);
                dst[x * 4 + 1] = Clip((c - 100 * d - 208 * e + 128) >> 8);
                dst[x * 4 + 2] = Clip((c + 409 * e + 128) >> 8);
                dst[x * 4 + 3] = 255;
            }
        }
    }

    private static byte Clip(int value) => (byte)Math.Clamp(value, 0, 255);
}
