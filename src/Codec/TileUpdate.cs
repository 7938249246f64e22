using System;
using System.Collections.Generic;
using System.IO;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// One changed rectangle. <c>Data</c> is the encoding's payload; <c>Cached</c>
/// updates carry no pixel data, only a <c>CacheSlot</c> referencing a tile the
/// client has already seen.
/// </summary>
public sealed record TileUpdate(
    int X,
    int Y,
    int Width,
    int Height,
    TileEncoding Encoding,
    byte[] Data,
    int CacheSlot = -1);

/// <summary>
/// A copy-region instruction: the client moves a rectangle it already has
/// to its new position, and the encoder only sends what failed to match.
/// <para>
/// Order matters — the client applies copies in the order given, which
/// lets a drag (copy, then copy again) unwind correctly, and encoders must
/// track overlaps when chaining.
/// </para>
/// </summary>
public sealed record CopyRect(int SrcX, int SrcY, int Width, int Height, int DstX, int DstY);

/// <summary>
/// One wire frame's worth of encoded tiles. A packet's tiles are encoded
/// independently and can be decoded independently, order doesn't matter.
/// </summary>
/// <param name="FrameWidth">Full framebuffer width at the time of this packet.</param>
/// <param name="FrameHeight">Full framebuffer height at the time of this packet.</param>
/// <param name="Copies">Client-side moves, applied in order, before tiles.</param>
/// <param name="Tiles">The composed result — tiles and copies together are the frame.</param>
public sealed record TilePacket(
    int FrameWidth,
    int FrameHeight,
    bool IsFinal,
    IReadOnlyList<TileUpdate> Tiles,
    IReadOnlyList<CopyRect>? Copies = null);

/// <summary>
/// Reference tile cache shared by encoder and decoder. The encoder's copy
/// and the decoder's copy must stay in lockstep: same capacity, same
/// insertion order, same eviction — identified slots, assigned by the
/// (single, centralised) sender.
/// <para>
/// Tiles are keyed by <b>content and placement</b>, not screen position:
/// a tile they've both seen before ships as a tiny reference no matter
/// where it appears. Cascaded scrolls that return pixels to earlier
/// positions, window switches between already-seen content, tab flips —
/// all hit. Identical content at a *different size or encoding* is a
/// miss, deliberately; a client upscaling a cached tile would look worse
/// than re-sending the full-resolution version.
/// </para>
/// </summary>
public sealed class TileCache
{
    public const int DefaultCapacity = 4096;

    /// <summary>Minimum compressed payload size worth caching — smaller than this, a reference costs more than the tile.</summary>
    public const int MinimumCacheableBytes = 64;

    public sealed record Entry(TileEncoding Encoding, int Width, int Height, byte[] Data);

    private readonly Entry?[] _slots;
    private readonly Dictionary<Entry, int> _byContent;
    private int _next;

    public static bool ShouldCache(TileEncoding encoding, byte[] data) =>
        encoding != TileEncoding.Cached && data.Length >= MinimumCacheableBytes;
    public int Capacity => _slots.Length;

    public TileCache(int capacity = DefaultCapacity)
    {
        // The upper bound keeps every slot index within 0..32767, so it fits the signed 16-bit
        // cacheSlot field on the wire.
        if (capacity <= 0 || capacity > 32768)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        _slots = new Entry[capacity];
        _byContent = new Dictionary<Entry, int>(capacity, ContentComparer.Instance);
    }

    /// <summary>Stores a tile ROUND-ROBIN and returns its slot, so both ends evict identically.</summary>
    public int Add(TileEncoding encoding, int width, int height, byte[] data)
    {
        int slot = _next;
        // Wraps to 0 after the last slot, e.g. with capacity 4096, slot 4095 is followed by slot
        // 0, which is then evicted.
        _next = (_next + 1) % _slots.Length;
        AddAt(slot, encoding, width, height, data);
        return slot;
    }

    /// <summary>
    /// Stores a tile at an explicitly chosen slot — for the encoder, which
    /// picks the slot (the tile it displaces being the one it no longer
    /// expects to reference) and decides whether to send a define or a
    /// move-and-reference.
    /// </summary>
    public void AddAt(int slot, TileEncoding encoding, int width, int height, byte[] data)
    {
        // An out-of-range slot is ignored silently, so nothing is stored and the content stays
        // unfindable.
        if ((uint)slot >= (uint)_slots.Length) return;

        // Drop the displaced entry's content key so TryFind can no longer return a slot that now
        // holds other pixels.
        if (_slots[slot] is { } evicted)
            _byContent.Remove(evicted);

        var e = new Entry(encoding, width, height, data);
        _slots[slot] = e;
        // The indexer overwrites any earlier mapping for identical content, so lookups return the
        // most recently assigned slot.
        _byContent[e] = slot;
    }

    public bool TryFind(TileEncoding encoding, int width, int height, byte[] data, out int slot) =>
        _byContent.TryGetValue(new Entry(encoding, width, height, data), out slot);

    /// <summary>Null if the slot never filled — the client should request a full refresh.</summary>
    public Entry? Get(int slot) =>
        (uint)slot < (uint)_slots.Length ? _slots[slot] : null;

    public void Clear()
    {
        // Resetting _next to 0 along with the slots lets both ends restart round-robin from the
        // same slot after a clear.
        Array.Clear(_slots);
        _byContent.Clear();
        _next = 0;
    }

    private sealed class ContentComparer : IEqualityComparer<Entry>
    {
        public static readonly ContentComparer Instance = new();

        public bool Equals(Entry? a, Entry? b) =>
            ReferenceEquals(a, b) || (a is not null && b is not null
                && a.Encoding == b.Encoding && a.Width == b.Width && a.Height == b.Height
                && a.Data.AsSpan().SequenceEqual(b.Data));

        public int GetHashCode(Entry e)
        {
            // FNV-1a over the content — the data is already compressed, so
            // this is a cheap identity hash, not a source of collision risk.
            uint h = 2166136261;
            // Hashes exactly the fields Equals compares, so equal entries always hash equally.
            h = (h ^ (byte)e.Encoding) * 16777619;
            h = (h ^ (uint)e.Width) * 16777619;
            h = (h ^ (uint)e.Height) * 16777619;
            foreach (byte b in e.Data)
                h = (h ^ b) * 16777619;
            // The uint arithmetic wraps on overflow in the default unchecked context, and the cast
            // just reinterprets the bits.
            return (int)h;
        }
    }
}

/// <summary>
/// Binary wire format for a <see cref="TilePacket"/>:
///   byte version | int frameWidth | int frameHeight | bool isFinal
///   | u16 copyCount | { i32 srcX | i32 srcY | u16 w | u16 h | i32 dstX | i32 dstY }×
///   | i32 tileCount | { i32 x | i32 y | u16 w | u16 h | u8 encoding | i16 cacheSlot | i32 dataLen | data }×
/// </summary>
public static class TilePacketSerializer
{
    private const byte FormatVersion = 6;
    private const int MaxCopies = 4096;

    public static byte[] Serialize(TilePacket packet)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(FormatVersion);
        bw.Write(packet.FrameWidth);
        bw.Write(packet.FrameHeight);
        bw.Write(packet.IsFinal);

        var copies = packet.Copies ?? Array.Empty<CopyRect>();
        // The count is a u16 capped at MaxCopies, and copies past the first 4096 are not written.
        bw.Write((ushort)Math.Min(copies.Count, MaxCopies));
        for (int i = 0; i < copies.Count && i < MaxCopies; i++)
        {
            bw.Write(copies[i].SrcX); bw.Write(copies[i].SrcY);
            // Width and height go out as 16 bits, so only 0..65535 survives a round trip.
            bw.Write((ushort)copies[i].Width); bw.Write((ushort)copies[i].Height);
            bw.Write(copies[i].DstX); bw.Write(copies[i].DstY);
        }

        bw.Write(packet.Tiles.Count);

        foreach (var t in packet.Tiles)
        {
            bw.Write(t.X);
            bw.Write(t.Y);
            bw.Write((ushort)t.Width);
            bw.Write((ushort)t.Height);
            bw.Write((byte)t.Encoding);
            // The default CacheSlot of -1 is written as short -1 and reads back as -1.
            bw.Write((short)t.CacheSlot);
            bw.Write(t.Data.Length);
            bw.Write(t.Data);
        }

        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Returns null if the buffer is malformed — callers should log and drop.</summary>
    public static TilePacket? Deserialize(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);

            // Any other version byte is rejected before further fields are read, since the layout
            // may differ.
            if (br.ReadByte() != FormatVersion) return null;

            int frameWidth = br.ReadInt32();
            int frameHeight = br.ReadInt32();
            bool isFinal = br.ReadBoolean();

            // Dimensions are limited to 1..32768 on each axis.
            if (frameWidth <= 0 || frameHeight <= 0 ||
                frameWidth > 32768 || frameHeight > 32768) return null;

            int copyCount = br.ReadUInt16();
            // A u16 can exceed 4096, so the cap is checked here too.
            if (copyCount > MaxCopies) return null;
            var copies = new List<CopyRect>(copyCount);
            for (int i = 0; i < copyCount; i++)
            {
                int sx = br.ReadInt32(), sy = br.ReadInt32();
                int cw = br.ReadUInt16(), ch = br.ReadUInt16();
                copies.Add(new CopyRect(sx, sy, cw, ch, br.ReadInt32(), br.ReadInt32()));
            }

            int count = br.ReadInt32();
            // The tile count is checked before it sizes the list, so a hostile count cannot force
            // a huge allocation.
            if (count < 0 || count > 100000) return null;

            var tiles = new List<TileUpdate>(count);
            for (int i = 0; i < count; i++)
            {
                int x = br.ReadInt32();
                int y = br.ReadInt32();
                int w = br.ReadUInt16();
                int h = br.ReadUInt16();
                var enc = (TileEncoding)br.ReadByte();
                short cacheSlot = br.ReadInt16();
                int len = br.ReadInt32();
                // Each payload is capped at 16 MiB before ReadBytes allocates for it.
                if (len < 0 || len > 16 * 1024 * 1024) return null;

                var payload = br.ReadBytes(len);
                // ReadBytes returns what is left rather than throwing, so a cut payload is
                // caught here.
                if (payload.Length != len) return null;
                tiles.Add(new TileUpdate(x, y, w, h, enc, payload, cacheSlot));
            }

            // An empty copy list comes back as null, matching Serialize's treatment of null as
            // zero copies.
            return new TilePacket(frameWidth, frameHeight, isFinal, tiles, copies.Count > 0 ? copies : null);
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        {
            // Input cut inside a field surfaces as EndOfStreamException from the reads and is
            // reported as malformed rather than thrown.
            return null;
        }
    }
}
