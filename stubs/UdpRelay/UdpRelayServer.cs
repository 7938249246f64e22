// Stand-in for the product's UDP relay server, written from UdpRelayProtocol's description:
// a REGISTER datagram binds its sender to a session; any other datagram is forwarded as it is
// to the other endpoint registered under the sender's session.
using System.Net;
using System.Net.Sockets;
using RemoteDesktop.Core.Transport.Udp;

namespace RemoteDesktop.Stubs;

public sealed class UdpRelayServer : IDisposable
{
    private readonly UdpClient _socket;
    private readonly Dictionary<string, List<IPEndPoint>> _sessions = new();
    private readonly Dictionary<IPEndPoint, string> _sessionOf = new();
    private readonly Task _loop;

    public UdpRelayServer(IPEndPoint bind)
    {
        _socket = new UdpClient(bind);
        _loop = Task.Run(RunAsync);
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.Client.LocalEndPoint!;

    private async Task RunAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try { received = await _socket.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            var data = received.Buffer;
            var from = received.RemoteEndPoint;
            if (UdpRelayProtocol.TryParseRegister(data, data.Length, out var sessionId))
            {
                Register(sessionId, from);
                continue;
            }
            if (!_sessionOf.TryGetValue(from, out var session))
                continue;
            foreach (var other in _sessions[session])
            {
                if (!other.Equals(from))
                    await _socket.SendAsync(data, data.Length, other);
            }
        }
    }

    private void Register(string sessionId, IPEndPoint from)
    {
        if (_sessionOf.TryGetValue(from, out var known) && known == sessionId)
            return;
        if (known != null)
            _sessions[known].Remove(from);
        if (!_sessions.TryGetValue(sessionId, out var endpoints))
            _sessions[sessionId] = endpoints = new List<IPEndPoint>();
        // Two peers a session: a third registration replaces the oldest endpoint.
        if (endpoints.Count == 2)
        {
            _sessionOf.Remove(endpoints[0]);
            endpoints.RemoveAt(0);
        }
        endpoints.Add(from);
        _sessionOf[from] = sessionId;
    }

    public void Dispose()
    {
        _socket.Dispose();
        try { _loop.Wait(1000); } catch (AggregateException) { }
    }
}
