/*
 * Checks the screen codec end to end. ScreenTileEncoder turns BGRA frames into tile packets, each
 * packet passes through TilePacketSerializer as on the wire, and ScreenTileDecoder rebuilds the
 * canvas. The encoder remembers earlier frames, so later Encode calls send changed tiles, cache
 * references, copy rectangles for scrolled content and the heal cursor's tiles. The decoder
 * likewise keeps its canvas between Apply calls. TextScreen, Gradient and Pixels build the test
 * screens. Other tests cover lossy colour reduction under motion, JPEG tiles under pressure,
 * overlapping copies and malformed packets.
 */
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Core.Tests;

public class CodecTests
{
    /// <summary>A white screen of small coloured glyph-like blocks: few colours a tile, no two tiles alike.</summary>
    public static byte[] TextScreen(int width, int height, int seed)
    {
        // A fixed seed gives the same screen on every run for the same size.
        var random = new Random(seed);
        var bgra = new byte[width * height * 4];
        Array.Fill(bgra, (byte)255);
        // Colours are 0xAARRGGBB values; BitConverter writes them little-endian as B, G, R, A, so
        // 0xFF336699 becomes the bytes 99 66 33 FF that the solid test expects.
        uint[] ink = [0xFF000000, 0xFF202080, 0xFF800000, 0xFF008000, 0xFF404040, 0xFFC06000];
        // Glyph rows start every 12 pixels from y 2. A glyph is at most 5 wide and 9 tall, and
        // glyphs step 7 to 9 pixels apart, so they never touch and always stay inside the screen.
        for (int y = 2; y + 10 < height; y += 12)
        {
            for (int x = 2; x + 6 < width; x += 7 + random.Next(3))
            {
                uint colour = ink[random.Next(ink.Length)];
                int w = 2 + random.Next(4), h = 4 + random.Next(6);
                for (int row = 0; row < h; row++)
                    for (int col = 0; col < w; col++)
                        BitConverter.TryWriteBytes(bgra.AsSpan(((y + row) * width + x + col) * 4), colour);
            }
        }
        return bgra;
    }

    /// <summary>
    /// Red rises by 16 every step pixels in x and green by 16 every step pixels in y, both wrapping
    /// at 256, while blue stays fixed; with step 4, a 64×64 tile holds 16 × 16 = 256 colours.
    /// </summary>
    private static byte[] Gradient(int width, int height, int step) =>
        Pixels(width, height, (x, y) => (uint)(0xFF000000 | (x / step * 16 % 256) << 16 | (y / step * 16 % 256) << 8 | 0x80));

    private static byte[] Pixels(int width, int height, Func<int, int, uint> colour)
    {
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                BitConverter.TryWriteBytes(bgra.AsSpan((y * width + x) * 4), colour(x, y));
        return bgra;
    }

    /// <summary>Sends each packet through the wire format, as a viewer receives it.</summary>
    private static CapturedFrame? Send(ScreenTileDecoder decoder, IReadOnlyList<TilePacket> packets)
    {
        // Apply returns null for a packet that is not final and the finished frame for the final
        // one; the helper asserts that and returns the last result.
        CapturedFrame? frame = null;
        foreach (var packet in packets)
        {
            var received = TilePacketSerializer.Deserialize(TilePacketSerializer.Serialize(packet));
            Assert.NotNull(received);
            frame = decoder.Apply(received);
            Assert.Equal(packet.IsFinal, frame is not null);
        }
        return frame;
    }

    private static IEnumerable<TileUpdate> Tiles(IEnumerable<TilePacket> packets) => packets.SelectMany(p => p.Tiles);

    [Fact]
    public void Text_screen_round_trips_losslessly_with_palette_and_cached_tiles()
    {
        const int width = 320, height = 192;
        var screen = TextScreen(width, height, 1);
        // The second tile repeats the first, so it goes as a cache reference.
        for (int row = 0; row < 64; row++)
            Buffer.BlockCopy(screen, row * width * 4, screen, (row * width + 64) * 4, 64 * 4);
        var encoder = new ScreenTileEncoder();
        var decoder = new ScreenTileDecoder();

        var packets = encoder.Encode(new CapturedFrame(width, height, screen));
        Assert.Equal(screen, Send(decoder, packets)!.Bgra);
        Assert.Contains(Tiles(packets), t => t.Encoding == TileEncoding.Palette4);
        var cached = Assert.Single(Tiles(packets), t => t.Encoding == TileEncoding.Cached);
        // Exactly one tile is sent as a cache reference, at (64, 0).
        Assert.Equal((64, 0), (cached.X, cached.Y));

        // A changed glyph resends its tile, beside the two tiles the heal cursor repaints.
        var next = (byte[])screen.Clone();
        // Pixel (200, 100) lies in the tile at (192, 64), because 200 / 64 = 3 and 100 / 64 = 1.
        next[(100 * width + 200) * 4] = 0;
        packets = encoder.Encode(new CapturedFrame(width, height, next));
        Assert.Contains(Tiles(packets), t => (t.X, t.Y) == (192, 64));
        // The changed tile plus the heal cursor's two tiles makes three.
        Assert.Equal(3, Tiles(packets).Count());
        Assert.Equal(next, Send(decoder, packets)!.Bgra);

        // Unchanged, only the heal cursor's tiles go out.
        packets = encoder.Encode(new CapturedFrame(width, height, next));
        Assert.Equal(2, Tiles(packets).Count());
        Assert.Equal(next, Send(decoder, packets)!.Bgra);
    }

    [Fact]
    public void Solid_and_deflate_tiles_spread_over_several_packets()
    {
        const int width = 512, height = 384;
        var encoder = new ScreenTileEncoder(useJpeg: false);
        var decoder = new ScreenTileDecoder();

        var solid = Pixels(width, height, (_, _) => 0xFF336699);
        var packets = encoder.Encode(new CapturedFrame(width, height, solid));
        // Every tile is Solid and carries its one colour as four bytes.
        Assert.All(Tiles(packets), t => Assert.Equal([0x99, 0x66, 0x33, 0xFF], t.Data));
        Assert.All(Tiles(packets), t => Assert.Equal(TileEncoding.Solid, t.Encoding));
        Assert.Equal(solid, Send(decoder, packets)!.Bgra);

        encoder.Reset();
        var noise = new byte[width * height * 4];
        new Random(2).NextBytes(noise);
        packets = encoder.Encode(new CapturedFrame(width, height, noise));
        // A 512×384 frame of noise does not fit in one packet, so it is spread over several.
        Assert.True(packets.Count > 1);
        Assert.All(Tiles(packets), t => Assert.Equal(TileEncoding.Deflate, t.Encoding));
        Assert.Equal(noise, Send(decoder, packets)!.Bgra);
    }

    [Fact]
    public void Scrolled_screen_is_sent_as_copies()
    {
        const int width = 256, height = 256;
        var screen = TextScreen(width, height, 3);
        var encoder = new ScreenTileEncoder();
        var decoder = new ScreenTileDecoder();
        Send(decoder, encoder.Encode(new CapturedFrame(width, height, screen)));

        // The content moves up by 16 rows and new lines come in at the bottom.
        var scrolled = TextScreen(width, height, 4);
        // Rows 16 to 255 of the old screen become rows 0 to 239 of the new one; only the bottom 16
        // rows keep fresh content.
        Buffer.BlockCopy(screen, 16 * width * 4, scrolled, 0, (height - 16) * width * 4);
        var packets = encoder.Encode(new CapturedFrame(width, height, scrolled));

        Assert.NotEmpty(packets[0].Copies!);
        // DstY - 16 = SrcY - 32 means SrcY = DstY + 16, so every copy moves content up by 16 rows.
        Assert.All(packets[0].Copies!, c => Assert.Equal(c.DstY - 16, c.SrcY - 32));
        // Fewer tiles are resent than the 16 that a 256×256 screen of 64-pixel tiles holds.
        Assert.True(Tiles(packets).Count() < 16);
        Assert.Equal(scrolled, Send(decoder, packets)!.Bgra);
    }

    [Fact]
    public void Drag_search_takes_an_edge_tile_two_pixels_wide()
    {
        // A width of 258 leaves the last tile column two pixels wide (258 = 4 × 64 + 2).
        const int width = 258, height = 256;
        var encoder = new ScreenTileEncoder();
        var decoder = new ScreenTileDecoder();
        Send(decoder, encoder.Encode(new CapturedFrame(width, height, Pixels(width, height, (_, _) => 0xFFFFFFFF))));

        // All of it changes, flat but for the last two columns: the drag search samples those.
        var next = Pixels(width, height, (x, y) => x < 256 || y / 16 % 2 == 0 ? 0xFF808080 : 0xFF000000);
        Assert.Equal(next, Send(decoder, encoder.Encode(new CapturedFrame(width, height, next)))!.Bgra);
    }

    [Fact]
    public void Overlapping_copy_moves_the_block_intact_either_way()
    {
        const int width = 8, height = 8;
        var source = new byte[width * height * 4];
        new Random(5).NextBytes(source);

        var down = (byte[])source.Clone();
        // Here the fields read as source x and y, width, height, then destination x and y: the 5×5
        // block at (1, 1) moves to (2, 3) and overlaps its source, and the reverse copy comes
        // next.
        ScreenShiftDetector.Apply(down, new CopyRect(1, 1, 5, 5, 2, 3), width, height);
        var up = (byte[])source.Clone();
        ScreenShiftDetector.Apply(up, new CopyRect(2, 3, 5, 5, 1, 1), width, height);

        for (int row = 0; row < 5; row++)
        {
            // Each compared row is 5 pixels, or 20 bytes.
            Assert.Equal(source.AsSpan(((1 + row) * width + 1) * 4, 20).ToArray(), down.AsSpan(((3 + row) * width + 2) * 4, 20).ToArray());
            Assert.Equal(source.AsSpan(((3 + row) * width + 2) * 4, 20).ToArray(), up.AsSpan(((1 + row) * width + 1) * 4, 20).ToArray());
        }

        var outside = (byte[])source.Clone();
        // A 5×5 block at (4, 4) runs past the 8×8 edge (4 + 5 = 9), and Apply leaves the buffer
        // untouched.
        ScreenShiftDetector.Apply(outside, new CopyRect(4, 4, 5, 5, 0, 0), width, height);
        Assert.Equal(source, outside);
    }

    [Fact]
    public void Motion_reduces_colours_and_a_still_screen_heals_losslessly()
    {
        const int width = 512, height = 384;
        var encoder = new ScreenTileEncoder(useJpeg: false);
        var decoder = new ScreenTileDecoder();
        // The first frame is all zero bytes, so the gradient that follows changes every tile at
        // once.
        Send(decoder, encoder.Encode(new CapturedFrame(width, height, new byte[width * height * 4])));

        var gradient = Gradient(width, height, 4);
        var frame = Send(decoder, encoder.Encode(new CapturedFrame(width, height, gradient)))!;
        // Under that much change the frame goes out lossy. The first 64×64 tile has 256 source
        // colours but is shown with 2 to 64 of them, all taken from the source.
        Assert.True(encoder.LastFrameWasLossy);
        Assert.NotEqual(gradient, frame.Bgra);
        var sourceColours = new HashSet<uint>(Enumerable.Range(0, 64 * 64).Select(i => BitConverter.ToUInt32(gradient, ((i / 64) * width + i % 64) * 4)));
        var shownColours = new HashSet<uint>(Enumerable.Range(0, 64 * 64).Select(i => BitConverter.ToUInt32(frame.Bgra, ((i / 64) * width + i % 64) * 4)));
        Assert.InRange(shownColours.Count, 2, 64);
        Assert.Subset(sourceColours, shownColours);

        // Re-encoding the unchanged gradient lets the heal pass resend tiles losslessly, for up to
        // 200 rounds; a null result keeps the previous frame.
        for (int i = 0; i < 200 && !frame.Bgra.AsSpan().SequenceEqual(gradient); i++)
            frame = Send(decoder, encoder.Encode(new CapturedFrame(width, height, gradient))) ?? frame;
        Assert.Equal(gradient, frame.Bgra);
    }

    [Fact]
    public void Jpeg_tiles_under_pressure_are_smaller_and_stay_close()
    {
        const int width = 512, height = 384;
        var smooth = Pixels(width, height, (x, y) => (uint)(0xFF000000 | (x / 2 % 256) << 16 | (y * 2 / 3 % 256) << 8 | ((x + y) / 4 % 256)));
        long Bytes(double pressure, out CapturedFrame frame)
        {
            var encoder = new ScreenTileEncoder();
            var decoder = new ScreenTileDecoder();
            Send(decoder, encoder.Encode(new CapturedFrame(width, height, new byte[width * height * 4])));
            // Each pressure is measured on a fresh encoder and decoder after a black first frame,
            // so both runs start from the same state.
            var packets = encoder.Encode(new CapturedFrame(width, height, smooth), pressure);
            Assert.All(Tiles(packets), t => Assert.Equal(TileEncoding.Jpeg, t.Encoding));
            frame = Send(decoder, packets)!;
            return Tiles(packets).Sum(t => (long)t.Data.Length);
        }

        // Pressure 1 yields fewer JPEG bytes than pressure 0.
        Assert.True(Bytes(1, out var pressed) < Bytes(0, out _));
        double error = 0;
        for (int i = 0; i < smooth.Length; i++)
            error += Math.Abs(smooth[i] - pressed.Bgra[i]);
        // The mean absolute error per byte must fall between 0.01 and 6: lossy, yet close.
        Assert.InRange(error / smooth.Length, 0.01, 6);
        // Decoding with a height of 100 instead of the encoded 384 gives null, and so do three
        // bytes that are not a JPEG.
        Assert.Null(JpegTileCodec.Decode(JpegTileCodec.Encode(smooth, width, height, 80), width, 100));
        Assert.Null(JpegTileCodec.Decode([1, 2, 3], 8, 8));
    }

    [Fact]
    public void Malformed_or_truncated_packet_is_null()
    {
        var packet = new TilePacket(64, 64, true, [new TileUpdate(0, 0, 64, 64, TileEncoding.Solid, [1, 2, 3, 4])], [new CopyRect(0, 0, 8, 8, 8, 8)]);
        var wire = TilePacketSerializer.Serialize(packet);
        var back = TilePacketSerializer.Deserialize(wire)!;
        Assert.Equal(packet.Copies, back.Copies);
        // Tiles are compared with Data emptied, because record equality would compare the byte
        // arrays by reference.
        Assert.Equal(packet.Tiles[0] with { Data = [] }, back.Tiles[0] with { Data = [] });

        // Cutting off the last two bytes, keeping only the first ten, an empty buffer, a changed
        // first byte or a frame width of zero all give null.
        Assert.Null(TilePacketSerializer.Deserialize(wire[..^2]));
        Assert.Null(TilePacketSerializer.Deserialize(wire[..10]));
        Assert.Null(TilePacketSerializer.Deserialize([]));
        var otherVersion = (byte[])wire.Clone();
        otherVersion[0]++;
        Assert.Null(TilePacketSerializer.Deserialize(otherVersion));
        Assert.Null(TilePacketSerializer.Deserialize(TilePacketSerializer.Serialize(packet with { FrameWidth = 0 })));
    }

    [Fact]
    public void Full_frame_replaces_the_canvas_and_tiles_apply_on_top()
    {
        var decoder = new ScreenTileDecoder();
        var full = TextScreen(128, 64, 6);
        // A full frame whose length is not width × height × 4 is refused: 128 × 65 needs 33,280
        // bytes, but the buffer holds 32,768.
        Assert.Null(decoder.ApplyFullFrame(full, 128, 65));
        Assert.Equal(full, decoder.ApplyFullFrame(full, 128, 64)!.Bgra);

        var frame = decoder.Apply(new TilePacket(128, 64, true, [new TileUpdate(64, 0, 64, 64, TileEncoding.Solid, [0, 0, 0, 255])]))!;
        // The first 256 bytes, the first 64 pixels of row 0, keep the full frame's content, while
        // pixel 64 of row 0 now belongs to the black solid tile.
        Assert.Equal(full.AsSpan(0, 256).ToArray(), frame.Bgra.AsSpan(0, 256).ToArray());
        Assert.Equal([0, 0, 0, 255], frame.Bgra.AsSpan(64 * 4, 4).ToArray());
    }
}
