/*
 * Converts RUDP datagrams to and from bytes: a fixed 9-byte header (type, sequence, ack) with
 * little-endian integers, followed by the payload.
 */
using System.Buffers.Binary;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>Over-the-wire layout of one RUDP datagram:
/// [type u8][seq u32 LE][ack u32 LE][payload...]. Shared by both ends.</summary>
public readonly record struct RudpDatagram(RudpType Type, uint Seq, uint Ack, byte[] Payload)
{
    public static byte[] Serialize(RudpDatagram dg)
    {
        // 9 is 1 type byte plus 4 seq bytes plus 4 ack bytes; an empty payload yields just the
        // 9-byte header.
        var buf = new byte[9 + dg.Payload.Length];
        buf[0] = (byte)dg.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(1), dg.Seq);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(5), dg.Ack);
        if (dg.Payload.Length > 0)
            Buffer.BlockCopy(dg.Payload, 0, buf, 9, dg.Payload.Length);
        return buf;
    }

    public static RudpDatagram? TryParse(byte[] buffer, int length)
    {
        // length can be smaller than the buffer, so a reused receive buffer can be parsed; a
        // length shorter than the header or past the end of the array gives null.
        if (length < 9 || length > buffer.Length) return null;
        var type = (RudpType)buffer[0];
        if ((byte)type is < 1 or > 10) return null;   // unknown discrim -> drop
        var seq = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(1));
        var ack = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(5));
        // The payload is copied out, so the result shares no storage with the caller's buffer.
        var payload = new byte[length - 9];
        if (payload.Length > 0)
            Buffer.BlockCopy(buffer, 9, payload, 0, payload.Length);
        return new RudpDatagram(type, seq, ack, payload);
    }
}
