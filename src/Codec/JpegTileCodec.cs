using StbImageSharp;
using StbImageWriteSharp;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// JPEG coding of one BGRA tile, for the lossy tiles of a moving screen. The tile is opaque, so
/// alpha is not carried and comes back as 255.
/// </summary>
public static class JpegTileCodec
{
    public static byte[] Encode(byte[] bgra, int width, int height, int quality)
    {
        var rgb = new byte[width * height * 3];
        for (int i = 0, o = 0; o < rgb.Length; i += 4, o += 3)
        {
            rgb[o] = bgra[i + 2];
            rgb[o + 1] = bgra[i + 1];
            rgb[o + 2] = bgra[i];
        }
        using var output = new MemoryStream();
        new ImageWriter().WriteJpg(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, output, quality);
        return output.ToArray();
    }

    /// <summary>Null when the data is not a JPEG of exactly this size.</summary>
    public static byte[]? Decode(byte[] jpeg, int width, int height)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(jpeg, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            // The decoder reports corrupt data by throwing.
            return null;
        }
        if (image.Width != width || image.Height != height)
        {
            return null;
        }
        var bgra = image.Data;
        for (int i = 0; i < bgra.Length; i += 4)
        {
            (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        }
        return bgra;
    }
}
