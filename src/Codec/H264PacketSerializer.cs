using System.Buffers.Binary;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// Wire format of one H.264 access unit on the binary channel:
///   "H264" | i32 width | i32 height | NAL bytes (little-endian, as TilePacketSerializer).
/// Tile packets begin with their format version byte, never with 'H', so the two stay apart.
/// </summary>
public static class H264PacketSerializer
{
    private static readonly byte[] Magic = "H264"u8.ToArray();
    private const int HeaderSize = 4 + 4 + 4;

    public static byte[] Serialize(int width, int height, byte[] nal)
    {
        var packet = new byte[HeaderSize + nal.Length];
        Magic.CopyTo(packet, 0);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), height);
        nal.CopyTo(packet, HeaderSize);
        return packet;
    }

    public static bool IsH264Packet(byte[] payload) =>
        payload.Length >= Magic.Length && payload.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    /// <summary>Null when the header is missing or the size is not a sane frame size.</summary>
    public static (int Width, int Height, byte[] Nal)? TryDeserialize(byte[] payload)
    {
        if (payload.Length < HeaderSize || !IsH264Packet(payload))
            return null;
        int width = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
        if (width is <= 0 or > 32768 || height is <= 0 or > 32768)
            return null;
        return (width, height, payload[HeaderSize..]);
    }
}
