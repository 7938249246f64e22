/*
 * Rebuilds a remote screen on the viewing side by keeping one BGRA canvas and painting incoming
 * tile packets onto it. Apply resizes the canvas when the frame size changes and runs the packet's
 * copy rectangles. It then decodes each tile (solid fill, deflate rows, 4- or 8-bit palette, JPEG,
 * or a TileCache reference) straight into the canvas. Only a final packet, or ApplyFullFrame,
 * copies the canvas into one of three rotating snapshot buffers and returns it. An optional trace,
 * enabled by an environment variable, writes per-tile notes to one shared log file under a static
 * lock.
 */
using System;
using System.Text;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// TilePacket'leri çalışan bir kanvasa uygulayan taraf (izleyen). Kopyalama
/// dikdörtgenleri, tile'lar (solid/deflate/palet/jpeg) ve cache referansları
/// kanvasa işlenir; son paket geldiğinde kanvasın havuzlanmış bir kopyası döner.
/// </summary>
public sealed partial class ScreenTileDecoder
{
    /// <summary>
    /// Pixels persist across packets, so each packet only carries changed regions; replaced by a
    /// fresh zeroed array whenever the frame size changes.
    /// </summary>
    private byte[]? _canvas;
    private int _width;
    private int _height;
    /// <summary>
    /// Tiles with a non-negative CacheSlot are stored here, and later Cached tiles replay them by
    /// slot number.
    /// </summary>
    private readonly TileCache _cache;
    // Teşhis izi — RALLAZO_DECODE_LOG=1 ile tile/cache başına satır.
    private static readonly bool _trace =
        Environment.GetEnvironmentVariable("RALLAZO_DECODE_LOG") == "1";
    /// <summary>
    /// The writer and line count are static, so every decoder instance appends to one file; this
    /// lock serializes creation and writes.
    /// </summary>
    private static readonly object _traceLock = new();
    private static System.IO.StreamWriter? _traceWriter;
    private static long _traceLines;
    private int _traceSeq;
    /// <summary>
    /// Cleared at the start of each Apply and filled by ApplyTile with one token per cache hit or
    /// cache store.
    /// </summary>
    private readonly StringBuilder _traceDetail = new();

    private static void TraceWrite(string line)
    {
        lock (_traceLock)
        {
            // After more than 200,000 lines, further trace lines are silently dropped for the rest
            // of the process.
            if (_traceLines > 200_000) return;
            // The file is created on the first trace line, truncating any earlier log, and
            // AutoFlush keeps written lines on disk.
            if (_traceWriter == null)
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Rallazo");
                System.IO.Directory.CreateDirectory(dir);
                _traceWriter = new System.IO.StreamWriter(
                    System.IO.Path.Combine(dir, "decode-trace.log"), false) { AutoFlush = true };
                _traceWriter.WriteLine($"# Rallazo decode-trace {DateTime.Now:yyyy-MM-dd HH:mm:ss}  (izleyen/client)");
            }
            _traceWriter.WriteLine(line);
            _traceLines++;
        }
    }

    private static uint TraceFnv(byte[] data)
    {
        uint hash = 2166136261u;
        // Samples instead of reading every byte: up to 1024 bytes uses step 1, larger inputs use
        // length/512, e.g. 4096 bytes gives step 8 and 512 samples.
        int step = data.Length > 1024 ? data.Length / 512 : 1;
        for (int i = 0; i < data.Length; i += step) { hash ^= data[i]; hash *= 16777619; }
        return hash;
    }

    private static string TraceName(int e) => e switch
    {
        (int)TileEncoding.Solid => "Solid",
        (int)TileEncoding.Deflate => "Deflate",
        (int)TileEncoding.Palette4 => "Pal4",
        (int)TileEncoding.Palette8 => "Pal8",
        (int)TileEncoding.Cached => "Cached",
        (int)TileEncoding.Jpeg => "Jpeg",
        _ => "?",
    };

    public ScreenTileDecoder(int cacheCapacity = TileCache.DefaultCapacity)
    {
        _cache = new TileCache(cacheCapacity);
    }

    /// <summary>
    /// Wraps the live canvas rather than a ring snapshot, so its pixels change with the next Apply;
    /// null before the first valid frame.
    /// </summary>
    public CapturedFrame? Current
        => _canvas != null ? new CapturedFrame(_width, _height, _canvas) : null;

    /// <summary>
    /// Birleşik tam bir çerçeveyi doğrudan kanvasa yazar ve kanvasın havuzlanmış
    /// bir kopyasını döndürür.
    /// </summary>
    public CapturedFrame? ApplyFullFrame(byte[] bgra, int width, int height)
    {
        // The size check runs first, so width*height*4 is known to fit in an int; a buffer of any
        // other length returns null and leaves the canvas untouched.
        if (!IsValidFrameSize(width, height) || bgra.Length != width * height * 4) return null;
        EnsureCanvas(width, height);
        Buffer.BlockCopy(bgra, 0, _canvas!, 0, bgra.Length);
        var snap = RentSnapshot(_canvas!.Length);   // havuzdan
        Buffer.BlockCopy(_canvas!, 0, snap, 0, _canvas!.Length);
        return new CapturedFrame(_width, _height, snap);
    }

    public CapturedFrame? Apply(TilePacket packet)
    {
        if (!IsValidFrameSize(packet.FrameWidth, packet.FrameHeight)) return null;
        EnsureCanvas(packet.FrameWidth, packet.FrameHeight);
        if (_trace) _traceDetail.Clear();

        // Copy rectangles run before any tile, so decoded tiles are painted over the shifted
        // content rather than being moved by it.
        if (packet.Copies is not null)
            foreach (var copy in packet.Copies)
                ScreenShiftDetector.Apply(_canvas!, copy, _width, _height);

        foreach (var tile in packet.Tiles)
            ApplyTile(tile);

        if (_trace) TraceFrame(packet);   // iz, kanvas güncellendikten SONRA yazılır

        // Ara paketlerde çerçeve döndürülmez; yalnız son paket anlık kopya üretir.
        if (!packet.IsFinal) return null;

        // A copy is returned, so later packets can keep changing the canvas while the consumer
        // reads this frame.
        var snapshot = RentSnapshot(_canvas!.Length);
        Buffer.BlockCopy(_canvas!, 0, snapshot, 0, _canvas!.Length);
        return new CapturedFrame(_width, _height, snapshot);
    }

    // Anlık kopyalar için üç yuvalı halka: tüketici (ekran/GL) önceki kopyayı
    // hâlâ okurken aynı tampon hemen yeniden yazılmaz.
    private const int SnapshotCount = 3;
    private readonly byte[][] _snapshots = new byte[SnapshotCount][];
    private int _nextSnapshot;

    /// <summary>
    /// Slots are handed out in call order, e.g. calls 1 to 4 get slots 0, 1, 2, 0, so the fourth
    /// snapshot overwrites the first. A slot is reallocated only when its size differs, and
    /// ApplyFullFrame shares this ring.
    /// </summary>
    private byte[] RentSnapshot(int size)
    {
        var idx = _nextSnapshot;
        _nextSnapshot = (_nextSnapshot + 1) % SnapshotCount;
        var buf = _snapshots[idx];
        if (buf == null || buf.Length != size)
            buf = _snapshots[idx] = new byte[size];
        return buf;
    }

    /// <summary>
    /// The byte count is computed in long before comparing, e.g. 1920x1080 needs 8,294,400 bytes.
    /// </summary>
    private static bool IsValidFrameSize(int width, int height)
        => width > 0 && height > 0 && (long)width * height * 4 <= Array.MaxLength;

    private void EnsureCanvas(int width, int height)
    {
        // Same size keeps existing pixels so deltas accumulate; any size change discards them and
        // starts from zeros.
        if (_canvas is not null && _width == width && _height == height) return;
        _width = width;
        _height = height;
        _canvas = new byte[width * height * 4];
    }

    private void ApplyTile(TileUpdate tile)
    {
        // Nothing is drawn before a canvas exists. The bounds test below compares Width with
        // _width - X instead of adding X + Width, so it cannot overflow once both coordinates are
        // known non-negative.
        if (_canvas is null) return;
        // Kanvasın dışına taşan ya da boyutu geçersiz tile'lar atlanır
        // (ör. oturum sırasında çözünürlük değiştiyse eski koordinatlı tile'lar).
        if (tile.X < 0 || tile.Y < 0 || tile.Width <= 0 || tile.Height <= 0 ||
            tile.Width > _width - tile.X || tile.Height > _height - tile.Y)
            return;

        // Cache referansı: veri, daha önce saklanmış tile'ın slot numarasıdır.
        if (tile.Encoding == TileEncoding.Cached)
        {
            if (tile.Data.Length < 2) return;
            // The slot is little-endian over the first two bytes, e.g. 0x05, 0x01 gives 5 | 256 =
            // 261; any further bytes are ignored.
            int index = tile.Data[0] | (tile.Data[1] << 8);
            var hit = _cache.Get(index);
            // Slot boşsa ya da boyutu tutmuyorsa tile atlanır.
            if (hit is null || hit.Width != tile.Width || hit.Height != tile.Height) return;
            // The stored entry still holds encoded bytes, so a hit runs the full decode again with
            // its original encoding and is not stored a second time.
            ApplyDecoded(tile.X, tile.Y, hit.Width, hit.Height, hit.Encoding, hit.Data);
            if (_trace) _traceDetail.Append(" C").Append(index).Append('@')
                .Append(tile.X).Append(',').Append(tile.Y).Append('#')
                .Append((TraceFnv(hit.Data) & 0xffff).ToString("x4"));
            return;
        }

        // Drawn first, then stored under its slot with its encoded bytes, so a later Cached
        // reference repeats the same decode.
        ApplyDecoded(tile.X, tile.Y, tile.Width, tile.Height, tile.Encoding, tile.Data);

        // Slot verilmiş tile'lar sonraki referanslar için cache'e eklenir.
        if (tile.CacheSlot >= 0)
        {
            _cache.AddAt(tile.CacheSlot, tile.Encoding, tile.Width, tile.Height, tile.Data);
            if (_trace) _traceDetail.Append(" P").Append(tile.CacheSlot).Append('@')
                .Append(tile.X).Append(',').Append(tile.Y).Append('#')
                .Append((TraceFnv(tile.Data) & 0xffff).ToString("x4"));
        }
    }

    private void ApplyDecoded(int x, int y, int width, int height, TileEncoding encoding, byte[] data)
    {
        // CacheSlot -1 gives the helpers one tile shape, whether the data came from a packet or
        // from the cache.
        var tile = new TileUpdate(x, y, width, height, encoding, data, -1);
        switch (encoding)
        {
            case TileEncoding.Palette4:
                ApplyPalette(tile, 4);
                return;
            case TileEncoding.Palette8:
                ApplyPalette(tile, 8);
                return;

            case TileEncoding.Solid:
                // Solid data needs at least four bytes for one pixel; shorter data leaves the
                // region unchanged.
                if (tile.Data.Length >= 4) FillSolid(tile);
                break;

            case TileEncoding.Deflate:
                {
                    // Must expand to exactly Width*Height*4 bytes, e.g. 16,384 for 64x64;
                    // otherwise nothing is drawn.
                    var raw = Decompress(tile.Data, tile.Width * tile.Height * 4);
                    if (raw is not null) CopyRows(raw, tile);
                }
                break;

            case TileEncoding.Jpeg:
                {
                    var raw = JpegTileCodec.Decode(tile.Data, tile.Width, tile.Height);
                    if (raw is not null) CopyRows(raw, tile);
                }
                break;

            // TileEncoding.Cached burada çözülmez; ApplyTile içinde halledilir.
        }
    }

    /// <summary>
    /// Palette4/Palette8 tile'ını uygular. Açılmış veri:
    /// [renk sayısı - 1: 1 bayt][palet: renk başına 4 bayt][indeksler: piksel başına 4 ya da 8 bit].
    /// </summary>
    private void ApplyPalette(TileUpdate tile, int bits)
    {
        int pixels = tile.Width * tile.Height;
        // 4-bit indices pack two pixels per byte, rounded up, e.g. a 3x3 tile needs (9+1)/2 = 5
        // bytes.
        int indexBytes = bits == 4 ? (pixels + 1) / 2 : pixels;
        // Başlık baytı + en çok 256 renklik palet.
        const int MaxPaletteBytes = 1 + 256 * 4;
        // The cap allows for the largest palette, so a valid stream of any palette size fits while
        // larger output is refused.
        var raw = DecompressAll(tile.Data, MaxPaletteBytes + indexBytes);
        if (raw is null || raw.Length < 1) return;

        // The first byte holds the count minus one, so 0..255 means 1..256 colours. With 16
        // colours headerEnd is 65, and a 3x3 4-bit tile needs at least 70 bytes.
        int paletteCount = raw[0] + 1;
        int headerEnd = 1 + paletteCount * 4;
        if (raw.Length < headerEnd + indexBytes) return;

        for (int py = 0; py < tile.Height; py++)
        {
            int row = ((tile.Y + py) * _width + tile.X) * 4;
            for (int px = 0; px < tile.Width; px++)
            {
                int pixel = py * tile.Width + px;
                int idx;
                if (bits == 8)
                {
                    idx = raw[headerEnd + pixel];
                }
                else
                {
                    int packed = raw[headerEnd + (pixel >> 1)];
                    // Even pixels use the high nibble and odd pixels the low one, e.g. 0x3A gives
                    // 3 for pixel 0 and 10 for pixel 1.
                    idx = (pixel & 1) == 0 ? packed >> 4 : packed & 0x0F;
                }

                if (idx >= paletteCount) return; // bozuk indeks: kalan pikseller yazılmaz
                int s = 1 + idx * 4;
                int o = row + px * 4;
                _canvas![o] = raw[s];
                _canvas[o + 1] = raw[s + 1];
                _canvas[o + 2] = raw[s + 2];
                _canvas[o + 3] = raw[s + 3];
            }
        }
    }

    /// <summary>Deflate akışını sonuna kadar açar; açılan veri <paramref name="maxSize"/>
    /// baytı aşarsa ya da akış bozuksa null döner.</summary>
    private static byte[]? DecompressAll(byte[] compressed, int maxSize)
    {
        try
        {
            using var input = new System.IO.MemoryStream(compressed);
            using var stream = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
            using var output = new System.IO.MemoryStream();
            var buffer = new byte[8192];
            int total = 0;
            int read;
            // Counts bytes as they arrive, so output past maxSize ends the read with null instead
            // of growing memory further.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maxSize) return null;
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (System.IO.InvalidDataException)
        {
            // Only malformed deflate data maps to null; other exception types reach the caller.
            return null;
        }
    }

    private void FillSolid(TileUpdate tile)
    {
        for (int row = 0; row < tile.Height; row++)
        {
            // Row start is ((Y+row)*_width + X)*4, e.g. X=10, Y=2 and row 0 on a 100-pixel-wide
            // canvas gives 840.
            int destRow = ((tile.Y + row) * _width + tile.X) * 4;
            for (int col = 0; col < tile.Width; col++)
            {
                int o = destRow + col * 4;
                _canvas![o] = tile.Data[0];
                _canvas[o + 1] = tile.Data[1];
                _canvas[o + 2] = tile.Data[2];
                _canvas[o + 3] = tile.Data[3];
            }
        }
    }

    private void CopyRows(byte[] raw, TileUpdate tile)
    {
        for (int row = 0; row < tile.Height; row++)
        {
            // Source rows are packed at Width*4 bytes while canvas rows stride by the canvas
            // width, so each row is one block copy.
            Buffer.BlockCopy(raw, row * tile.Width * 4, _canvas!, ((tile.Y + row) * _width + tile.X) * 4, tile.Width * 4);
        }
    }

    private static byte[]? Decompress(byte[] compressed, int expectedSize)
    {
        try
        {
            var output = new byte[expectedSize];
            using var input = new System.IO.MemoryStream(compressed);
            using var stream = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
            int total = 0;
            // Reading stops at expectedSize, so trailing data is never read; a stream that ends
            // early leaves total short and yields null.
            while (total < expectedSize)
            {
                int read = stream.Read(output, total, expectedSize - total);
                if (read == 0) break;
                total += read;
            }
            return total == expectedSize ? output : null;
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }
    }
}
