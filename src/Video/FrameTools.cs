/*
 * Helpers for 32-bit BGRA frames stored as tightly packed byte arrays of width * 4 bytes per row.
 * Fit center-crops the source to the target's aspect ratio and resamples it bilinearly using 16.16
 * fixed point. ToBitmap copies such a buffer into a new GDI+ bitmap, optionally mirroring it
 * horizontally.
 */
using System;
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Video
{
    /// <summary>BGRA kare yardımcıları: oranı koruyarak sığdırma ve Bitmap'e çevirme.</summary>
    public static class FrameTools
    {
        /// <summary>
        /// The source must hold sourceWidth * sourceHeight * 4 bytes and the target targetWidth *
        /// targetHeight * 4. The target dimensions must be nonzero, or the divisions fail.
        /// </summary>
        public static void Fit(ReadOnlySpan<byte> source, int sourceWidth, int sourceHeight,
                               Span<byte> target, int targetWidth, int targetHeight)
        {
            // Önce hedef oranında ortadan kırpma, sonra çift doğrusal ölçekleme
            double targetAspect = (double)targetWidth / targetHeight;
            int cropW = sourceWidth, cropH = sourceHeight;
            // Example: fitting 640 by 480 into 320 by 180, the source ratio (1.33) is below 1.78,
            // so cropH becomes 640 / 1.78 = 360, and y0 becomes 60.
            if ((double)sourceWidth / sourceHeight > targetAspect) cropW = (int)(sourceHeight * targetAspect);
            else cropH = (int)(sourceWidth / targetAspect);
            int x0 = (sourceWidth - cropW) / 2, y0 = (sourceHeight - cropH) / 2;
            // The source step per target pixel, in 16.16 fixed point: 360 rows into 180 gives 2.0,
            // or 131072.
            int dx = (cropW << 16) / targetWidth, dy = (cropH << 16) / targetHeight;

            int stride = sourceWidth * 4;
            for (int y = 0; y < targetHeight; y++)
            {
                // Maps target pixel centers onto source pixel centers. With a step of 2.0, row 0
                // gives 65536 - 32768 = 32768, so it blends crop rows 0 and 1 equally (wy 128).
                // When enlarging, the value can go negative; the arithmetic shift then yields -1,
                // which the clamps pin to the edge row.
                int syFix = y * dy + (dy >> 1) - 32768; // alan ortalı eşleme
                int sy = (syFix >> 16) + y0;
                int y0k = Math.Clamp(sy, 0, sourceHeight - 1);
                int y1 = Math.Clamp(sy + 1, 0, sourceHeight - 1);
                int wy = Math.Clamp(syFix & 0xFFFF, 0, 65535) >> 8;
                var dstRow = target.Slice(y * targetWidth * 4, targetWidth * 4);
                for (int x = 0; x < targetWidth; x++)
                {
                    int sxFix = x * dx + (dx >> 1) - 32768;
                    int sx = (sxFix >> 16) + x0;
                    int x0k = Math.Clamp(sx, 0, sourceWidth - 1);
                    int x1 = Math.Clamp(sx + 1, 0, sourceWidth - 1);
                    int wx = Math.Clamp(sxFix & 0xFFFF, 0, 65535) >> 8;
                    int a = y0k * stride + x0k * 4, b = y0k * stride + x1 * 4, c = y1 * stride + x0k * 4, d = y1 * stride + x1 * 4;
                    for (int i = 0; i < 3; i++)
                    {
                        // The horizontal weights sum to 256, and so do the vertical ones. The
                        // final shift by 16 brings the blend back to a byte. Only blue, green and
                        // red are blended; alpha is set to 255.
                        int top = source[a + i] * (256 - wx) + source[b + i] * wx;
                        int bottom = source[c + i] * (256 - wx) + source[d + i] * wx;
                        dstRow[x * 4 + i] = (byte)((top * (256 - wy) + bottom * wy) >> 16);
                    }
                    dstRow[x * 4 + 3] = 255;
                }
            }
        }

        /// <summary>BGRA ham piksel → Bitmap (yatay çevirme bayrağıyla).</summary>
        public static System.Drawing.Bitmap ToBitmap(byte[] bgra, int width, int height, bool mirror = false)
        {
            var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                // A single bulk copy is possible only when there is no mirroring and GDI+ has not
                // padded rows beyond width * 4 bytes. Otherwise each row goes through tmp and is
                // written at data.Stride.
                if (!mirror && data.Stride == width * 4)
                {
                    Marshal.Copy(bgra, 0, data.Scan0, width * height * 4);
                }
                else
                {
                    var tmp = new byte[width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        // Mirroring takes destination pixel x from source pixel width - 1 - x,
                        // moving whole 4-byte pixels.
                        if (mirror) for (int x = 0; x < width; x++) Buffer.BlockCopy(bgra, (y * width + (width - 1 - x)) * 4, tmp, x * 4, 4);
                        else Buffer.BlockCopy(bgra, y * width * 4, tmp, 0, width * 4);
                        Marshal.Copy(tmp, 0, data.Scan0 + y * data.Stride, width * 4);
                    }
                }
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
    }

}
