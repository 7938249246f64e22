using RemoteDesktop.Core.Video;
using RemoteDesktop.Core.Video.Segmentation;

namespace RemoteDesktop.Core.Tests;

public class VideoTests
{
    /// <summary>Sum of the colour steps between horizontal neighbours: what a blur takes away.</summary>
    private static long Detail(byte[] bgra, int width)
    {
        long sum = 0;
        for (int i = 4; i < bgra.Length; i += 4)
            if (i / 4 % width != 0)
                for (int c = 0; c < 3; c++)
                    sum += Math.Abs(bgra[i + c] - bgra[i - 4 + c]);
        return sum;
    }

    [Fact]
    public void Blur_softens_what_the_model_takes_for_background()
    {
        const int width = 320, height = 180;
        // A fine checkerboard on a wall: no person anywhere, so all of it is background.
        var frame = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte v = (byte)(((x / 2 + y / 2) & 1) == 0 ? 40 : 220);
                frame.AsSpan((y * width + x) * 4, 4).Fill(v);
            }
        var before = Detail(frame, width);
        var original = (byte[])frame.Clone();

        var effect = BackgroundEffect.Blur(width, height);
        effect.Apply(frame);
        effect.Apply(frame);

        Assert.Equal(original.Length, frame.Length);
        Assert.NotEqual(original, frame);
        Assert.True(Detail(frame, width) < before / 4, $"detail {Detail(frame, width)} of {before}");
    }

    [Fact]
    public void Model_loads_and_gives_a_mask_of_its_input_size()
    {
        var model = SegmentationModel.Load();
        Assert.Equal((256, 144), (model.InputWidth, model.InputHeight));

        var rgb = new float[model.InputWidth * model.InputHeight * 3];
        Array.Fill(rgb, 0.5f);
        var mask = new float[model.InputWidth * model.InputHeight];
        Array.Fill(mask, float.NaN);
        model.Run(rgb, mask);
        Assert.All(mask, m => Assert.InRange(m, 0f, 1f));
    }

    [Fact]
    public void Fit_crops_to_the_aspect_and_scales()
    {
        // 640x480 into 320x180 keeps the middle 640x360: the red top and blue bottom bands go.
        var source = new byte[640 * 480 * 4];
        for (int y = 0; y < 480; y++)
        {
            byte[] colour = y < 60 ? [0, 0, 255, 0] : y >= 420 ? [255, 0, 0, 0] : [0, 200, 0, 0];
            for (int x = 0; x < 640; x++)
                colour.CopyTo(source, (y * 640 + x) * 4);
        }
        var target = new byte[320 * 180 * 4];
        FrameTools.Fit(source, 640, 480, target, 320, 180);

        for (int i = 0; i < target.Length; i += 4)
            Assert.Equal([0, 200, 0, 255], target[i..(i + 4)]);
    }

    [Fact]
    public void Fit_enlarging_keeps_the_edge_pixels()
    {
        // A 4x4 ramp 0, 80, 160, 240 enlarged three times: the first target column lies before
        // the first source column and must not blend towards the second. The 8-bit weights
        // truncate, so the third column is 26 rather than 26.7.
        var source = new byte[4 * 4 * 4];
        for (int i = 0; i < source.Length; i += 4)
            source.AsSpan(i, 3).Fill((byte)(i / 4 % 4 * 80));
        var target = new byte[12 * 12 * 4];
        FrameTools.Fit(source, 4, 4, target, 12, 12);

        for (int y = 0; y < 12; y++)
        {
            Assert.Equal([0, 0, 26, 53], Enumerable.Range(0, 4).Select(x => target[(y * 12 + x) * 4]));
            Assert.Equal(240, target[(y * 12 + 11) * 4]);
        }
    }

    [Fact]
    public void Nv12_round_trip_keeps_colours_close()
    {
        const int width = 64, height = 32;
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                new byte[] { (byte)(x * 4), (byte)(y * 8), (byte)(255 - x * 4), 255 }.CopyTo(bgra, (y * width + x) * 4);

        var nv12 = new byte[Nv12.Size(width, height)];
        Nv12.FromBgra(bgra, width * 4, width, height, nv12);
        var back = new byte[bgra.Length];
        Nv12.ToBgra(nv12, width, height, back);

        for (int i = 0; i < bgra.Length; i++)
            Assert.True(Math.Abs(bgra[i] - back[i]) <= 12, $"byte {i}: {bgra[i]} became {back[i]}");
    }
}
