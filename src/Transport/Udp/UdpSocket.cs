/*
 * Wraps one dual-mode IPv6 UDP socket as an IUdpSocket, bound to an OS-chosen port at
 * construction. Handlers added through OnReceived are combined into one delegate. The receive loop
 * started by Listen calls that delegate with each datagram's bytes, sender address text and port.
 * Datagrams that arrive while no handler is registered are dropped. SendTo parses an address
 * literal and maps it to IPv6. Dispose cancels the loop and closes the socket.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// IUdpSocket over System.Net.Sockets.Socket. Binds IPv6 DualMode so one
/// socket serves for both IP families. Receive loop invokes the received
/// delegate per datagram.
/// </summary>
public sealed class UdpSocket : IUdpSocket, IDisposable
{
    private readonly Socket _socket;
    private Action<byte[], string, int>? _received;
    private bool _disposed;
    private readonly CancellationTokenSource _cts = new();

    public UdpSocket()
    {
        _socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
        {
            DualMode = true
        };

        if (OperatingSystem.IsWindows())
        {
            // SIO_UDP_CONNRESET = -1744830452. Without it an ICMP "port unreachable" reply
            // surfaces as SocketError.ConnectionReset on the next receive; disabling it avoids
            // that noise for a connectionless UDP socket.
            try
            {
                _socket.IOControl(-1744830452, new byte[1], null); // SIO_UDP_CONNRESET = disable
            }
            catch (SocketException)
            {
                // Not supported here; the receive loop tolerates resets anyway.
            }
        }

        // Binding to port 0 lets the OS pick a free port, which is then read back into LocalPort.
        _socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
        LocalPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
    }

    public int LocalPort { get; }

    /// <summary>
    /// Handlers can only be added, and every one of them runs for every datagram.
    /// </summary>
    public void OnReceived(Action<byte[], string, int> handler) => _received += handler;

    /// <summary>
    /// Starts receive loop: wait ReceiveFromAsync -> copy datagram
    /// -> invoke handler(data, host, port). Loop exits when token cancelled
    /// (via Dispose) or socket closed; per-datagram SocketException is suppressed
    /// so that one bad datagram never blocks the rest.
    /// </summary>
    public void Listen()
    {
        // fire-and-forget; OnReceived handlers run here, so keep them fast & non-blocking.
        _ = ReceiveLoopAsync(_cts.Token);
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        var buffer = new byte[65527];
        try
        {
            // The token is checked only between receives; a pending ReceiveFromAsync ends when
            // Dispose closes the socket, and that exception lands in the outer catch.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // remote only supplies the address family; the actual sender comes back in
                    // result.RemoteEndPoint.
                    EndPoint remote = new IPEndPoint(IPAddress.IPv6Any, 0);
                    var result = await _socket.ReceiveFromAsync(new ArraySegment<byte>(buffer), SocketFlags.None, remote);
                    // The bytes are copied because the next receive reuses buffer, while handlers
                    // may keep the array.
                    var datagram = new byte[result.ReceivedBytes];
                    Buffer.BlockCopy(buffer, 0, datagram, 0, result.ReceivedBytes);

                    var endpoint = (IPEndPoint)result.RemoteEndPoint;
                    // dual-stack socket delivers an IPv4 peer as an IPv4-mapped IPv6 address (::ffff:a.b.c.d); unmap it so
                    // callers get the plain dotted-quad they expect.
                    var remoteIp = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
                    _received?.Invoke(datagram, remoteIp.ToString(), endpoint.Port);
                }
                catch (SocketException)
                {
                    // Bad datagram or reset; keep going until shutting down.
                }
            }
        }
        catch (Exception)
        {
            // Socket closed by Dispose; loop ends.
        }
    }

    /// <summary>
    /// Sends datagram to host:port; host must be an IPv4 or IPv6 literal, mapped to IPv6
    /// to fit this dual-mode socket.
    /// </summary>
    public void SendTo(byte[] data, string host, int port)
    {
        // IPAddress.Parse accepts only literals and throws FormatException for a hostname;
        // MapToIPv6 turns a.b.c.d into ::ffff:a.b.c.d so the dual-mode socket accepts it.
        var address = IPAddress.Parse(host).MapToIPv6();
        _socket.SendTo(data, new IPEndPoint(address, port));
    }

    /// <summary>
    /// Stops receive loop and closes native socket to release it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel runs before Close, so the loop finds the token set when the closed socket makes
        // its receive fail.
        _cts.Cancel();
        try { _socket.Close(); } catch {
            // swallow close errors.
        }
        _cts.Dispose();
    }
}
