/*
 * Finds the public IPv4 address and port that a STUN server sees for a given UDP socket.
 * DiscoverAsync builds a 20-byte Binding Request with a random transaction id and registers a
 * receive handler on the shared socket. It then sends the request up to three times, waiting on a
 * TaskCompletionSource between tries. The handler passes every datagram to TryParseMappedAddress.
 * That method accepts only a Binding Success with the magic cookie and the same transaction id,
 * then walks the attributes for the first IPv4 mapped address. The first successful parse ends the
 * wait; otherwise the result is null.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// RFC 5389 Binding Request / XOR-MAPPED-ADDRESS (success "Binding Success Response"
/// = 0x0101 ; 32-bit magic cookie 0x2112A442 in header). Discovers the public
/// IPv4 address (NAT-mapped) that a peer sees for this UDP socket. Responses
/// must match the transaction ID so stray traffic on the shared socket is discarded.
/// </summary>
public static class StunClient
{
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort AttrMappedAddress = 0x0001;
    private const ushort AttrXorMappedAddress = 0x0020;

    /// <summary>
    /// STUN discover: sends Binding Request to stunHost/stunPort through socket, parses
    /// first XOR-MAPPED/MAPPED-ADDRESS attribute -> public (ip, port) pair or null on timeout/no response.
    /// Uses <paramref name="timeout"/> total across retries over shared UDP socket.
    /// </summary>
    public static async Task<(string Ip, int Port)?> DiscoverAsync(IUdpSocket socket, string stunHost, int stunPort, TimeSpan timeout)
    {
        var txid = new byte[12];
        RandomNumberGenerator.Fill(txid);
        var request = BuildBindingRequest(txid);

        // Completed with the (ip, port) pair on success (TCS used as async wait primitive).
        var tcs = new TaskCompletionSource<(string Ip, int Port)?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // done is set through Interlocked.Exchange, so only one parsed reply completes the task
        // even when retries bring back several responses.
        var done = 0; // 0 -> TrySetResult once

        // Datagram recv handler: match transaction id then parse.
        socket.OnReceived((data, _, _) =>
        {
            // Once a reply has been accepted, later datagrams skip parsing entirely.
            if (Volatile.Read(ref done) != 0) return;
            var resolved = TryParseMappedAddress(data, txid);
            if (resolved is not null && Interlocked.Exchange(ref done, 1) == 0)
                tcs.TrySetResult(resolved);
        });

        // 3 tries (resend Binding Request); stops early once a response arrives.
        var perTry = TimeSpan.FromMilliseconds(Math.Max(100, timeout.TotalMilliseconds / 3.0));
        // perTry is a third of the timeout but at least 100 ms: a 900 ms timeout gives 300 ms per
        // try, while 150 ms gives 100 ms per try, so three tries can take longer than the timeout.
        for (var attempt = 0; attempt < 3 && Volatile.Read(ref done) == 0; attempt++)
        {
            try { socket.SendTo(request, stunHost, stunPort); }
            catch { return null; }   // send error -> give up, we cannot discover via that host

            // WhenAny does not throw here; it returns when a reply completes tcs or when this
            // try's delay ends.
            await Task.WhenAny(tcs.Task, Task.Delay(perTry));
        }

        // Awaiting a completed tcs just unwraps the parsed pair.
        return tcs.Task.IsCompleted ? await tcs.Task : null;
    }

    private static byte[] BuildBindingRequest(byte[] txid)
    {
        var datagram = new byte[20];   // 20-byte Binding Request, zero attributes (length 0).
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(0), BindingRequest);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), 0);   // message length 0
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(4), MagicCookie);
        // Bytes 8 to 19 carry the transaction id, which the reply must echo back.
        txid.CopyTo(datagram, 8);
        return datagram;
    }

    /// <summary>
    /// Parses success response, walks TLV attributes and returns the first IPv4
    /// MAPPED-ADDRESS (0x0001) or XOR-MAPPED-ADDRESS (0x0020). Returns null when no match / malformed.
    /// </summary>
    private static (string Ip, int Port)? TryParseMappedAddress(byte[] p, byte[] txid)
    {
        if (p.Length < 20) return null;
        if (BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(0)) != BindingSuccess) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(4)) != MagicCookie) return null;
        for (var i = 0; i < 12; i++) if (p[8 + i] != txid[i]) return null;   // transaction id mismatch -> someone else's datagram

        var msgLen = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
        // Clamping to the real length means a declared length larger than the datagram cannot
        // cause reads past its end.
        var end = Math.Min(p.Length, 20 + msgLen);
        int offset = 20;
        // Each pass reads a 4-byte type and length header. Values are padded to 4 bytes, so a
        // 5-byte value moves offset forward by 4 + 5 + 3 = 12.
        while (offset + 4 <= end)
        {
            var attrType = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(offset));
            var attrLen = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(offset + 2));
            var valStart = offset + 4;
            // An attribute that claims more bytes than remain ends the walk, and the method
            // returns null.
            if (valStart + attrLen > end) break;

            // 8 bytes cover a reserved byte, the family byte, a 2-byte port and a 4-byte IPv4
            // address; family 0x01 marks IPv4.
            if ((attrType == AttrMappedAddress || attrType == AttrXorMappedAddress) && attrLen >= 8)
            {
                var family = p[valStart + 1];
                if (family == 0x01)
                {   // IPv4
                    var port = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(valStart + 2));
                    var octets = new byte[4];
                    p.AsSpan(valStart + 4, 4).CopyTo(octets);
                    if (attrType == AttrXorMappedAddress)
                    {   // XOR port with high 16 bits of magic cookie (0x2112)
                        port ^= 0x2112;
                        // p[4..7] were already checked to equal the cookie, so this XORs the
                        // address with the cookie bytes in network order.
                        octets[0] ^= p[4];   // reverse XOR cookie bytes 4..7 onto IPv4
                        octets[1] ^= p[5];
                        octets[2] ^= p[6];
                        octets[3] ^= p[7];
                    }
                    return ($"{octets[0]}.{octets[1]}.{octets[2]}.{octets[3]}", port);
                }
            }

            // Skip attribute padded to 4-byte boundary
            offset = valStart + attrLen + ((4 - (attrLen % 4)) % 4);
        }
        return null;
    }
}
