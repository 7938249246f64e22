/*
 * Builds and recognises the registration datagram that a peer sends to the UDP relay: four magic
 * bytes followed by the session id in UTF-8. StartsWithMagic lets the receiver tell registrations
 * apart from ordinary traffic. TryParseRegister also limits the session id to 1 to 128 bytes
 * before decoding it.
 */
using System.Text;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// Registration handshake sent by a peer to the relay to prove it owns the sessionId.
/// Datagram layout: 4-byte magic (0xA5 'U' 'D' 'P') followed by the raw UTF-8 sessionId bytes.
/// The relay demultiplexes incoming datagrams by magic prefix: if it recognises a
/// valid registration it associates the sender's IP:port with the session; otherwise
/// the datagram is treated as a raw payload that must be forwarded verbatim to the
/// counterpart registered under the same sessionId.
/// </summary>
public static class UdpRelayProtocol
{
    /// <summary>Four-byte marker (0xA5 'U' 'D' 'P') that identifies a registration datagram.</summary>
    public static readonly byte[] RegisterMagic = [0xA5, (byte)'U', (byte)'D', (byte)'P'];

    /// <summary>Maximum UTF-8 byte length accepted for a session-id in a registration datagram.</summary>
    public const int MaxSessionIdBytes = 128;

    /// <summary>
    /// Builds a registration datagram: 4-byte magic prefix followed by the UTF-8-encoded
    /// sessionId. Sent by the connecting peer to prove ownership of the sessionId.
    /// </summary>
    public static byte[] BuildRegister(string sessionId)
    {
        var id = Encoding.UTF8.GetBytes(sessionId);
        // Session id "abc" gives a 7-byte datagram: the magic, then 3 id bytes. No length limit
        // applies here, so an id over 128 UTF-8 bytes builds a datagram that TryParseRegister
        // rejects.
        var buf = new byte[RegisterMagic.Length + id.Length];
        Buffer.BlockCopy(RegisterMagic, 0, buf, 0, RegisterMagic.Length);
        Buffer.BlockCopy(id, 0, buf, RegisterMagic.Length, id.Length);
        return buf;
    }

    /// <summary>Returns true when <paramref name="data"/> begins with the registration magic bytes.</summary>
    public static bool StartsWithMagic(byte[] data, int length)
    {
        // length, not data.Length, bounds the check, so a reused receive buffer is judged only on
        // its filled bytes.
        if (data == null || length < RegisterMagic.Length) return false;
        for (var i = 0; i < RegisterMagic.Length; i++)
            if (data[i] != RegisterMagic[i]) return false;
        return true;
    }

    /// <summary>
    /// Validates a candidate registration datagram and extracts the session-id.
    /// Returns false (with <paramref name="sessionId"/> == string.Empty) when:
    /// the magic prefix is absent, the remaining payload is empty, or the byte
    /// length exceeds <see cref="MaxSessionIdBytes"/>.
    /// </summary>
    public static bool TryParseRegister(byte[] data, int length, out string sessionId)
    {
        sessionId = string.Empty;
        if (!StartsWithMagic(data, length)) return false;
        // An empty id, meaning exactly the 4 magic bytes, gives idLen 0 and is rejected, as is
        // anything over 128 bytes; sessionId stays empty on every false return.
        var idLen = length - RegisterMagic.Length;
        if (idLen <= 0 || idLen > MaxSessionIdBytes) return false;
        // Decodes only the bytes between the magic prefix and length.
        sessionId = Encoding.UTF8.GetString(data, RegisterMagic.Length, idLen);
        return true;
    }
}
