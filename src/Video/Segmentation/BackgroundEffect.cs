using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Video.Segmentation;

/// <summary>
/// Turns a camera frame into one where the person shows and the background is blurred or a picture.
/// The costly parts run at reduced resolution: the network at its own input size, the backdrop
/// layers at a quarter of the frame, the alpha at half.
/// </summary>
public sealed class BackgroundEffect
{
    /// <summary>
    /// The model is loaded once, on the first Apply of any instance, and shared by all instances.
    /// </summary>
    private static readonly Lazy<SegmentationModel> SharedModel = new(SegmentationModel.Load);

    /// <summary>
    /// Blur radius of the box passes, in pixels of the quarter-resolution backdrop.
    /// </summary>
    public const int MinBlurLevel = 1, MaxBlurLevel = 10, DefaultBlurLevel = BlurDivisor;

    private const int BlurDivisor = 4, AlphaDivisor = 2;   // backdrop layers, alpha rim: quarter / half resolution
    private const float Rise = 0.7f, Fall = 0.25f;          // mask smoothing; rise fast, fall slow
    private const double TargetLuma = 0.45;                 // mean luma the gain aims at, never above 3x

    private readonly bool _blur;
    private readonly byte[]? _replacement;
    private readonly int _width, _height, _aw, _ah;
    private readonly int[] _ax0, _ax1, _bx0, _bx1;
    private readonly float[] _afx, _bfx;
    private float[]? _rgb, _mask, _smoothed;
    private byte[]? _small;
    private int _frame;
    private bool _hasMask;
    /// <summary>
    /// The value is clamped to 1..10. Being volatile, a value set between frames is seen by the
    /// next Apply. Blurred reads it once per frame, so every pass uses one radius.
    /// </summary>
    public int BlurLevel { get => _blurLevel; set => _blurLevel = Math.Clamp(value, MinBlurLevel, MaxBlurLevel); }
    private volatile int _blurLevel = DefaultBlurLevel;
    /// <summary>mask thresholds and timing: knobs for tests/calibration, not user settings</summary>
    internal float Grow { get; set; } = 0.08f;              // offset added to the half-resolution mask before the threshold
    internal int Feather { get; set; } = 2;                 // half-resolution box radius of the feather passes
    internal int Erode { get; set; } = 1;

    /// <summary>
    /// Width and height must be at least 4, since a quarter size of 0 would give negative column
    /// taps. Odd remainders of the half or quarter grid are dropped. All buffers belong to the
    /// instance and are reused, so one instance must not run Apply concurrently.
    /// </summary>
    private BackgroundEffect(bool blur, byte[]? replacement, int width, int height)
    { _blur = blur; _replacement = replacement; _width = width; _height = height;
      _aw = width / AlphaDivisor; _ah = height / AlphaDivisor;
      Taps(width, _aw, out _ax0, out _ax1, out _afx);
      Taps(width, width / BlurDivisor, out _bx0, out _bx1, out _bfx); }

    /// <summary>
    /// Per full-frame column: the two sample columns and the horizontal factor, shared by all rows.
    /// </summary>
    private static void Taps(int full, int small, out int[] i0, out int[] i1, out float[] f)
    {
        i0 = new int[full]; i1 = new int[full]; f = new float[full];
        float ratio = (float)small / full;
        for (int x = 0; x < full; x++)
        {
            // This aligns pixel centres and clamps at both edges. With 1280 to 320 (ratio 0.25),
            // x=5 gives sx=0.875, taps 0 and 1, factor 0.875.
            float sx = Math.Max(0f, (x + 0.5f) * ratio - 0.5f);
            i0[x] = Math.Min((int)sx, small - 1);
            i1[x] = Math.Min(i0[x] + 1, small - 1);
            f[x] = sx - i0[x];
        }
    }

    public static BackgroundEffect Blur(int width, int height, int level = DefaultBlurLevel) =>
        new(true, null, width, height) { BlurLevel = level };

    /// <summary>The background picture: fitted to width×height once, kept across frames.</summary>
    public static BackgroundEffect Picture(Bitmap picture, int width, int height)
    {
        // The picture is redrawn into 32bpp ARGB so that any source format becomes 4 bytes per
        // pixel in B,G,R,A order.
        using var drawn = new Bitmap(picture.Width, picture.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(drawn)) graphics.DrawImage(picture, 0, 0, picture.Width, picture.Height);
        var data = drawn.LockBits(new Rectangle(0, 0, drawn.Width, drawn.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var source = new byte[drawn.Width * drawn.Height * 4];
        // Rows are copied one by one because Stride may be padded beyond width*4.
        try { for (int y = 0; y < drawn.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, source, y * drawn.Width * 4, drawn.Width * 4); }
        finally { drawn.UnlockBits(data); }
        var fitted = new byte[width * height * 4];
        FrameTools.Fit(source, drawn.Width, drawn.Height, fitted, width, height);
        // The replacement is kept at full frame size, so Composite indexes it exactly like the
        // frame.
        return new BackgroundEffect(false, fitted, width, height);
    }

    /// <summary>
    /// The frame must be tightly packed BGRA of width*height*4 bytes, and it is changed in place.
    /// </summary>
    public void Apply(byte[] frame)
    {
        var model = SharedModel.Value;
        int mW = model.InputWidth, mH = model.InputHeight;
        _rgb ??= new float[mW * mH * 3];
        _mask ??= new float[mW * mH];
        _smoothed ??= new float[mW * mH];
        _small ??= new byte[mW * mH * 4];

        // run the model every other frame; the smoothing below runs on every frame
        if (_frame++ % 2 == 0 || !_hasMask)
        {
            FrameTools.Fit(frame, _width, _height, _small, mW, mH);
            // brighten dark frames before the model sees them
            float gain = Gain(_small);
            for (int i = 0; i < mW * mH; i++)
            {
                // The model takes interleaved RGB in 0..1, while the frame is BGRA, so bytes 2, 1
                // and 0 are read. Gain can push values past 1, so they are capped.
                _rgb[i * 3] = Math.Min(1, _small[i * 4 + 2] * (gain / 255f));
                _rgb[i * 3 + 1] = Math.Min(1, _small[i * 4 + 1] * (gain / 255f));
                _rgb[i * 3 + 2] = Math.Min(1, _small[i * 4] * (gain / 255f));
            }
            model.Run(_rgb, _mask);
            // The first mask seeds the smoothed one so the person does not fade in from zero.
            if (!_hasMask) { _mask.CopyTo(_smoothed, 0); }
            _hasMask = true;
        }
        for (int i = 0; i < _mask.Length; i++)
        {
            // Rise and fall are asymmetric. Going from 0 to 1, the smoothed value reaches 0.7 and
            // then 0.91. Going from 1 to 0, it falls to 0.75 and then 0.5625.
            float rate = _mask[i] > _smoothed[i] ? Rise : Fall;
            _smoothed[i] += (_mask[i] - _smoothed[i]) * rate;
        }

        // The order is required. Upsample reads _smoothed, BuildAlpha reads _full, and Blurred
        // weights by the _alpha that BuildAlpha just built.
        Upsample(mW, mH);
        BuildAlpha();

        var background = _blur ? Blurred(frame) : _replacement!;
        // The blurred backdrop is at quarter resolution, while the replacement is full size.
        bool backgroundIsSmall = _blur;
        Composite(frame, background, backgroundIsSmall);
    }

    /// <summary>
    /// Average Rec.601 luma of the model-sized image, and the factor toward <see cref="TargetLuma"/>,
    /// between 1x and 3x: a bright picture is left alone.
    /// </summary>
    private static float Gain(byte[] bgra)
    {
        double sum = 0;
        for (int i = 0; i < bgra.Length; i += 4) sum += 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];
        double mean = sum / (bgra.Length / 4) / 255;
        // A mean of 0.15 gives gain 3, 0.3 gives 1.5, and 0.6 gives 0.75, which is raised to 1.
        // The 0.01 floor keeps a black frame from dividing by zero.
        return (float)Math.Clamp(TargetLuma / Math.Max(mean, 0.01), 1, 3);
    }

    /// <summary>
    /// The backdrop at a quarter of the frame: each block sums the frame's pixels in squared light,
    /// weighted by how much background they are, so the person does not bleed into the blur.
    /// Three box passes of radius <see cref="BlurLevel"/> then blur sums and weights alike.
    /// </summary>
    private byte[]? _blurred;
    private float[]? _light, _weight, _lightScratch, _weightScratch;
    private byte[] Blurred(byte[] frame)
    {
        int sw = _width / BlurDivisor, sh = _height / BlurDivisor, small = sw * sh;
        _blurred ??= new byte[small * 4];
        _light ??= new float[small * 3];
        _weight ??= new float[small];
        _lightScratch ??= new float[small * 3];
        _weightScratch ??= new float[small];
        var alpha = _alpha!; var light = _light; var weight = _weight; var aw = _aw;
        // Each row of the quarter image writes only its own entries.
        Parallel.For(0, sh, sy =>
        {
            for (int sx = 0; sx < sw; sx++)
            {
                float lr = 0, lg = 0, lb = 0, w = 0;
                for (int dy = 0; dy < BlurDivisor; dy++)
                {
                    int y = sy * BlurDivisor + dy;
                    int row = y * _width, arow = Math.Min(y / AlphaDivisor, _ah - 1) * aw;
                    for (int dx = 0; dx < BlurDivisor; dx++)
                    {
                        int x = sx * BlurDivisor + dx, i = row + x;
                        float back = 1 - alpha[arow + Math.Min(x / AlphaDivisor, aw - 1)];
                        float r = frame[i * 4] * (1 / 255f), g = frame[i * 4 + 1] * (1 / 255f), b = frame[i * 4 + 2] * (1 / 255f);
                        // Averaging squares and taking the square root afterwards keeps bright
                        // spots from dulling. Weighting by background share keeps person pixels
                        // out of the sums.
                        lr += r * r * back; lg += g * g * back; lb += b * b * back;   // squared light, weighted by background share
                        w += back;
                    }
                }
                int p = sy * sw + sx;
                light[p * 3] = lr; light[p * 3 + 1] = lg; light[p * 3 + 2] = lb; weight[p] = w;
            }
        });
        int radius = _blurLevel;
        // Light and weight get the same passes, so their ratio stays a weighted mean. Each pass
        // goes horizontally into scratch, then vertically back.
        for (int pass = 0; pass < 3; pass++)
        {
            BoxSmall(light, _lightScratch!, sw, sh, 3, radius, true); BoxSmall(_lightScratch!, light, sw, sh, 3, radius, false);
            BoxSmall(weight, _weightScratch!, sw, sh, 1, radius, true); BoxSmall(_weightScratch!, weight, sw, sh, 1, radius, false);
        }
        for (int p = 0; p < small; p++)
        {
            // Where only person pixels were summed, both sums are near zero. The floor prevents
            // division by zero, and such pixels come out near black.
            float w = Math.Max(weight[p], 1e-4f);
            _blurred![p * 4] = ToByte(MathF.Sqrt(light[p * 3] / w));
            _blurred[p * 4 + 1] = ToByte(MathF.Sqrt(light[p * 3 + 1] / w));
            _blurred[p * 4 + 2] = ToByte(MathF.Sqrt(light[p * 3 + 2] / w));
            _blurred[p * 4 + 3] = 255;
        }
        return _blurred;
    }
    private static byte ToByte(float v) => (byte)Math.Clamp(v * 255f + 0.5f, 0, 255);

    /// <summary>
    /// A sliding-window average over a plane of the quarter image's width (horizontal) or height
    /// (vertical), any channel count. Near the edges the window shrinks to the samples inside the plane.
    /// </summary>
    private static void BoxSmall(float[] source, float[] target, int w, int h, int channels, int r, bool horizontal)
    {
        // This runs sequentially. A running sum adds the sample entering the window and drops the
        // one leaving it.
        int lines = horizontal ? h : w, length = horizontal ? w : h;
        for (int line = 0; line < lines; line++)
            for (int c = 0; c < channels; c++)
            {
                int Index(int n) => (horizontal ? line * w + n : n * w + line) * channels + c;
                float sum = 0;
                for (int n = 0; n <= Math.Min(r, length - 1); n++) sum += source[Index(n)];
                for (int n = 0; n < length; n++)
                {
                    if (n > 0)
                    {
                        if (n + r < length) sum += source[Index(n + r)];
                        if (n - r - 1 >= 0) sum -= source[Index(n - r - 1)];
                    }
                    // The divisor counts only samples inside the plane. With length 5 and r 2, n=0
                    // divides by 3 and n=2 divides by 5.
                    int count = Math.Min(length - 1, n + r) - Math.Max(0, n - r) + 1;
                    target[Index(n)] = sum / count;
                }
            }
    }

    /// <summary>
    /// The smoothed mask, bilinearly enlarged to the half-resolution alpha grid.
    /// </summary>
    private float[]? _full;
    private void Upsample(int mw, int mh)
    {
        var mask = _smoothed!; int aw = _aw, ah = _ah;
        _full ??= new float[aw * ah];
        var full = _full;
        float scaleX = (float)mw / aw, scaleY = (float)mh / ah;
        Parallel.For(0, ah, y =>
        {
            float my = Math.Max(0f, (y + 0.5f) * scaleY - 0.5f);
            int my0 = Math.Min((int)my, mh - 1), my1 = Math.Min(my0 + 1, mh - 1); float fy = my - my0;
            for (int x = 0; x < aw; x++)
            {
                float mx = Math.Max(0f, (x + 0.5f) * scaleX - 0.5f);
                int mx0 = Math.Min((int)mx, mw - 1), mx1 = Math.Min(mx0 + 1, mw - 1); float fx = mx - mx0;
                float top = mask[my0 * mw + mx0] + (mask[my0 * mw + mx1] - mask[my0 * mw + mx0]) * fx;
                float bottom = mask[my1 * mw + mx0] + (mask[my1 * mw + mx1] - mask[my1 * mw + mx0]) * fx;
                full[y * aw + x] = top + (bottom - top) * fy;
            }
        });
    }

    /// <summary>Half-resolution alpha: anchored threshold, an erode pass, then feather passes.</summary>
    private float[]? _alpha, _featherScratch;
    private void BuildAlpha()
    {
        int n = _aw * _ah;
        var full = _full!;
        _alpha ??= new float[n];
        var alpha = _alpha;
        // fixed threshold rather than one relative to the mask's own maximum:
        // a frame without a person stays entirely background
        float grow = Grow;
        // The threshold is fixed. With Grow 0.08, full values of 0.07 or less give 0, 0.47 or more
        // give 1, and 0.27 gives 0.5. The smoothstep then softens the ramp.
        for (int i = 0; i < n; i++) { float v = Math.Clamp((full[i] - 0.15f + grow) * 2.5f, 0, 1); alpha[i] = v * v * (3 - 2 * v); }
        int r = Feather;
        // With Feather at zero or below, the erode step is skipped as well.
        if (r <= 0) return;
        _featherScratch ??= new float[n];
        int erode = Erode;
        // A horizontal minimum followed by a vertical one erodes by a (2r+1) square.
        if (erode > 0) { MinFloat(alpha, _featherScratch, erode, true); MinFloat(_featherScratch, alpha, erode, false); }
        for (int pass = 0; pass < 2; pass++)
        { BoxFloat(alpha, _featherScratch, r, true); BoxFloat(_featherScratch, alpha, r, false); }
    }

    /// <summary>
    /// Sliding minimum along each line of the half-resolution grid (morphological erosion),
    /// so the feather that follows blurs from inside the edge.
    /// </summary>
    private void MinFloat(float[] source, float[] target, int r, bool horizontal)
    {
        int w = _aw, h = _ah;
        int lines = horizontal ? h : w, length = horizontal ? w : h;
        Parallel.For(0, lines, line =>
        {
            for (int i = 0; i < length; i++)
            {
                // Alpha lies in 0..1, so 1 is a neutral start for the minimum.
                float min = 1f;
                for (int j = Math.Max(0, i - r); j <= Math.Min(length - 1, i + r); j++)
                {
                    float v = source[horizontal ? line * w + j : j * w + line];
                    if (v < min) min = v;
                }
                target[horizontal ? line * w + i : i * w + line] = min;
            }
        });
    }

    /// <summary>
    /// Sliding-window average along each line of the half-resolution grid, as a running sum;
    /// near the ends the window shrinks to the samples inside the line.
    /// </summary>
    private void BoxFloat(float[] source, float[] target, int r, bool horizontal)
    {
        int w = _aw, h = _ah;
        int lines = horizontal ? h : w, length = horizontal ? w : h;
        Parallel.For(0, lines, line =>
        {
            // Each line keeps its own running sum, so parallel lines do not share state.
            float sum = 0;
            for (int i = 0; i <= Math.Min(r, length - 1); i++) sum += source[Index(i)];
            for (int i = 0; i < length; i++)
            {
                if (i > 0)
                {
                    if (i + r < length) sum += source[Index(i + r)];
                    if (i - r - 1 >= 0) sum -= source[Index(i - r - 1)];
                }
                int count = Math.Min(length - 1, i + r) - Math.Max(0, i - r) + 1;
                target[Index(i)] = sum / count;
            }
            int Index(int i) => horizontal ? line * w + i : i * w + line;
        });
    }

    private void Composite(byte[] frame, byte[] background, bool backgroundIsSmall)
    {
        var alpha = _alpha!; int aw = _aw, ah = _ah;
        int sw = _width / BlurDivisor, sh = _height / BlurDivisor;
        float alphaY = (float)ah / _height, smallY = (float)sh / _height;
        var ax0 = _ax0!; var ax1 = _ax1!; var bx0 = _bx0!; var bx1 = _bx1!; var afx = _afx!; var bfx = _bfx!;
        // Each row writes only its own pixels, and the alpha byte is never written.
        Parallel.For(0, _height, y =>
        {
            // alpha and (when blurred) the backdrop layers are each bilinear between two columns and
            // two rows; the column taps come from the tables, the row taps are computed once per row
            float ay = Math.Max(0f, (y + 0.5f) * alphaY - 0.5f);
            int ay0 = Math.Min((int)ay, ah - 1), ay1 = Math.Min(ay0 + 1, ah - 1); float aby = ay - ay0;
            int alphaTop = ay0 * aw, alphaBottom = ay1 * aw;
            float by = Math.Max(0f, (y + 0.5f) * smallY - 0.5f);
            int by0 = Math.Min((int)by, sh - 1), by1 = Math.Min(by0 + 1, sh - 1); float bbY = by - by0;
            for (int x = 0; x < _width; x++)
            {
                float a = alpha[alphaTop + ax0[x]] + (alpha[alphaTop + ax1[x]] - alpha[alphaTop + ax0[x]]) * afx[x];
                float aBottom = alpha[alphaBottom + ax0[x]] + (alpha[alphaBottom + ax1[x]] - alpha[alphaBottom + ax0[x]]) * afx[x];
                float m = a + (aBottom - a) * aby;

                // Fully person pixels keep the frame unchanged and skip the backdrop lookup.
                if (m >= 0.999f) continue;
                int o = (y * _width + x) * 4;
                byte bi, bg, br;
                if (backgroundIsSmall)
                {
                    float fx = bfx[x];
                    int tl = (by0 * sw + bx0[x]) * 4, tr = (by0 * sw + bx1[x]) * 4, bl = (by1 * sw + bx0[x]) * 4, brb = (by1 * sw + bx1[x]) * 4;
                    bi = Lerp2(background, tl, tr, bl, brb, 0, fx, bbY);
                    bg = Lerp2(background, tl, tr, bl, brb, 1, fx, bbY);
                    br = Lerp2(background, tl, tr, bl, brb, 2, fx, bbY);
                }
                else
                { bi = background[o]; bg = background[o + 1]; br = background[o + 2]; }
                // Here m is the person weight. Casting to byte truncates rather than rounds.
                frame[o] = (byte)(frame[o] * m + bi * (1 - m));
                frame[o + 1] = (byte)(frame[o + 1] * m + bg * (1 - m));
                frame[o + 2] = (byte)(frame[o + 2] * m + br * (1 - m));
            }
        });
    }

    /// <summary>
    /// k selects the channel within the 4-byte pixels. The result is truncated to a byte.
    /// </summary>
    private static byte Lerp2(byte[] s, int tl, int tr, int bl, int brb, int k, float fx, float fy)
    {
        float top = s[tl + k] + (s[tr + k] - s[tl + k]) * fx;
        float bottom = s[bl + k] + (s[brb + k] - s[bl + k]) * fx;
        return (byte)(top + (bottom - top) * fy);
    }
}
