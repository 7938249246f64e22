/*
 * Finds a working UDP path to a peer by repeatedly pinging every candidate endpoint from one
 * socket and answering the peer's pings with pongs. A receive handler parses RUDP datagrams. A
 * Ping gets a Pong sent back to its sender, and the first Pong completes the wait with the
 * endpoint it came from. PunchAsync resends pings every 200 ms until that happens, the timeout
 * passes or no candidate accepts a send.
 */
using System.Net.Sockets;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// Two-way simultaneous UDP hole-punch over one UDP socket per peer. Each
/// side sends a "ping" datagram periodically to all candidate endpoints and answers
/// incoming pings with a pong; the first pong received identifies the working endpoint.
/// Requires both outbound port mappings open — true on most home NATs for simultaneous opens.
/// </summary>
public sealed class UdpHolePunch
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Serialized once and reused for every send, because a Ping carries no seq, ack or payload.
    /// </summary>
    private static readonly byte[] PingBytes = RudpDatagram.Serialize(new RudpDatagram(RudpType.Ping, 0, 0, Array.Empty<byte>()));

    /// <summary>
    /// Pings all candidates until a Pong arrives, meaning the peer socket replied to our datagram.
    /// Returns the (host, port) the Pong came from, or null on timeout/disposal.
    /// </summary>
    public async Task<(string Host, int Port)?> PunchAsync(IReadOnlyList<(string Host, int Port)> candidates, IUdpSocket sock, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<(string Host, int Port)>(TaskCreationOptions.RunContinuationsAsynchronously);
        sock.OnReceived((data, fromHost, fromPort) =>
        {
            var dg = RudpDatagram.TryParse(data, data.Length);
            if (dg is null) return;
            if (dg.Value.Type == RudpType.Ping)
            {
                // Peer reached us: PONG back over UDP so it knows too
                var pong = new RudpDatagram(RudpType.Pong, 0, 0, Array.Empty<byte>());
                // A failed pong send is ignored; the peer's next ping gets another reply.
                try { sock.SendTo(RudpDatagram.Serialize(pong), fromHost, fromPort); } catch (SocketException) { } catch (ObjectDisposedException) { }
            }
            else if (dg.Value.Type == RudpType.Pong)
            {
                // TrySetResult keeps the endpoint of the first Pong; later Pongs change nothing.
                tcs.TrySetResult((fromHost, fromPort));
            }
        });

        using var timeoutCts = new CancellationTokenSource(timeout);
        // Outer loop: keep sending PING until pong arrives or timeout elapses.
        while (!timeoutCts.IsCancellationRequested)
        {
            int ok = 0;
            foreach (var (host, port) in candidates)
            {
                try { sock.SendTo(PingBytes, host, port); ok++; }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return null; }
            }
            if (ok == 0) return null;   // every candidate unreachable -> give up.
            // When the timeout fires, the delay task is cancelled and WhenAny returns it without
            // throwing; the loop condition then ends the wait with null.
            var delay = Task.Delay(RetryInterval, timeoutCts.Token);
            if (await Task.WhenAny(tcs.Task, delay) == tcs.Task) return tcs.Task.Result;
        }
        return null;
    }
}
