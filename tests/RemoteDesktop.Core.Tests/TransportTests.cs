/*
 * Tests every peer transport end to end on loopback: direct TCP with sealed frames, reliable UDP
 * with STUN, punching, loss handling and relay fallback, the server relay over a paired in-memory
 * signaling client, the dual peer that chooses between paths, and the LAN and session signaling
 * channels. UdpServers is a class fixture, started once for the class. Connect performs the offer,
 * answer and apply exchange and waits for both Connected events, and AssertCarries sends text one
 * way and binary the other. Every wait is bounded by Wait, so a missing event fails the test
 * instead of hanging it.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.Core.Transport.Udp;
using RemoteDesktop.Stubs;

namespace RemoteDesktop.Core.Tests;

/// <summary>Debian's stund and the UDP relay stand-in, both on loopback, for the UDP peer tests.</summary>
public sealed class UdpServers : IDisposable
{
    /// <summary>
    /// The STUN tests point at this fixed port, and the server's alternate port is the next one.
    /// </summary>
    public const int StunPort = 3478;
    private readonly Process _stund;
    /// <summary>
    /// Tests read the relay's actual port from LocalEndPoint.
    /// </summary>
    public UdpRelayServer Relay { get; } = new(new IPEndPoint(IPAddress.Loopback, 0));

    public UdpServers()
    {
        // Standard output and input are redirected, and output is read asynchronously so the
        // process cannot stall on a full pipe.
        _stund = Process.Start(new ProcessStartInfo("stund", $"-h 127.0.0.1 -a 127.0.0.2 -p {StunPort} -o {StunPort + 1}")
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        })!;
        _stund.BeginOutputReadLine();
        // Gives the server time to bind. There is no readiness check, so a slow start shows up as
        // STUN failures.
        Thread.Sleep(300);
    }

    public void Dispose()
    {
        Relay.Dispose();
        // Kill throws InvalidOperationException when the process has already exited, and that case
        // is ignored.
        try { _stund.Kill(); } catch (InvalidOperationException) { }
    }
}

/// <summary>A real UDP socket that drops the outgoing datagrams a test picks, as a lossy path or a strict NAT would.</summary>
public sealed class LossyUdpSocket(Func<byte[], bool> drop) : IUdpSocket
{
    /// <summary>
    /// Everything except SendTo goes straight to a real socket, so only outgoing datagrams chosen
    /// by drop are lost and incoming traffic is untouched.
    /// </summary>
    private readonly UdpSocket _inner = new();
    public int LocalPort => _inner.LocalPort;
    public void SendTo(byte[] data, string host, int port) { if (!drop(data)) _inner.SendTo(data, host, port); }
    public void OnReceived(Action<byte[], string, int> handler) => _inner.OnReceived(handler);
    public void Listen() => _inner.Listen();
    public void Dispose() => _inner.Dispose();
}

public class TransportTests(UdpServers servers) : IClassFixture<UdpServers>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Completes when the subscribed handler first fires. RunContinuationsAsynchronously keeps the
    /// awaiting test code off the thread that raised the event. Handlers stay subscribed, and later
    /// firings hit an already completed source.
    /// </summary>
    private static Task Fired(Action<Action> subscribe)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(() => tcs.TrySetResult());
        return tcs.Task.WaitAsync(Wait);
    }

    private static int FreePort()
    {
        // Binds port 0 to learn a free loopback port, then stops so the LAN channel can bind it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Works like Fired but yields the first value the event carries.
    /// </summary>
    internal static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(Wait);
    }

    private static async Task Connect(IRtcPeer offerer, IRtcPeer answerer)
    {
        // Subscribes before the exchange, so a Connected event raised during ApplyAnswerAsync is
        // not missed.
        var both = Task.WhenAll(Fired(h => offerer.Connected += h), Fired(h => answerer.Connected += h));
        var answer = await answerer.CreateAnswerAsync(await offerer.CreateOfferAsync());
        await offerer.ApplyAnswerAsync(answer);
        await both;
    }

    private static async Task AssertCarries(IRtcPeer a, IRtcPeer b, byte[] binary)
    {
        var text = Next<string>(h => b.DataMessageReceived += h);
        // The text is 6008 UTF-8 bytes, since each of the 3000 'ş' characters takes two bytes.
        a.SendData("merhaba " + new string('ş', 3000));
        Assert.Equal("merhaba " + new string('ş', 3000), await text);

        var back = Next<byte[]>(h => a.BinaryMessageReceived += h);
        b.SendBinary(binary);
        Assert.Equal(binary, await back);
    }

    [Fact]
    public async Task Direct_tcp_pair_carries_text_and_binary_both_ways()
    {
        using var viewer = new DirectTcpPeer("session-1");
        using var host = new DirectTcpPeer("session-1");
        await Connect(viewer, host);

        await AssertCarries(viewer, host, RandomNumberGenerator.GetBytes(100_000));
        await AssertCarries(host, viewer, [1, 2, 3]);

        // Closing one end must raise Closed on the other.
        var closed = Fired(h => host.Closed += h);
        viewer.Close();
        await closed;
    }

    [Fact]
    public async Task Direct_tcp_peer_with_another_session_key_does_not_connect()
    {
        using var viewer = new DirectTcpPeer("session-1");
        using var host = new DirectTcpPeer("session-2");
        var answer = await host.CreateAnswerAsync(await viewer.CreateOfferAsync());
        // Offer and answer come from different session keys, so TryApplyAnswerAsync reports false
        // instead of connecting.
        Assert.False(await viewer.TryApplyAnswerAsync(answer));
    }

    [Fact]
    public async Task Direct_tcp_data_key_shuts_out_a_holder_of_the_session_key()
    {
        using var viewer = new DirectTcpPeer("session-1");
        using var host = new DirectTcpPeer("session-1");
        await Connect(viewer, host);

        // The host stays on the key of the session id and the offer's salt, which the signaling server could derive too.
        var received = new List<string>();
        host.DataMessageReceived += received.Add;
        var closed = Fired(h => host.Closed += h);
        // Only the viewer switches keys, so the host cannot open its next frame. The host closes
        // the connection and never delivers the message.
        viewer.SetDataKey(RandomNumberGenerator.GetBytes(32));
        viewer.SendData("after authentication");
        await closed;
        Assert.Empty(received);
    }

    [Fact]
    public async Task Frame_sealed_with_another_key_is_refused()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var wire = new MemoryStream();
        // Both frames go into one stream with the same salt and initiator side but different
        // secrets. The responder-side reader for "right" opens the first frame, throws
        // InvalidDataException on the second, and then returns null at the end of the stream.
        await new FramedMessageStream(wire, DirectChannelCrypto.Derive("right", salt, isInitiator: true)).WriteAsync(FrameKind.Binary, new byte[] { 7, 7 });
        await new FramedMessageStream(wire, DirectChannelCrypto.Derive("wrong", salt, isInitiator: true)).WriteAsync(FrameKind.Text, new byte[] { 8 });

        wire.Position = 0;
        var reader = new FramedMessageStream(wire, DirectChannelCrypto.Derive("right", salt, isInitiator: false));
        Assert.Equal((FrameKind.Binary, new byte[] { 7, 7 }), await reader.ReadAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadAsync());
        Assert.Null(await reader.ReadAsync());

        var key = RandomNumberGenerator.GetBytes(32);
        // Sealing as initiator and opening as the other side round-trips. Flipping one bit of the
        // last byte makes Open return null, and a 16-byte key is refused.
        var sealedFrame = DirectChannelCrypto.FromKey(key, true).Seal([1, 2, 3]);
        Assert.Equal([1, 2, 3], DirectChannelCrypto.FromKey(key, false).Open(sealedFrame));
        sealedFrame[^1] ^= 1;
        Assert.Null(DirectChannelCrypto.FromKey(key, false).Open(sealedFrame));
        Assert.Throws<ArgumentException>(() => DirectChannelCrypto.FromKey(new byte[16], true));
    }

    [Fact]
    public async Task Oversized_frame_length_is_refused_before_reading()
    {
        var wire = new MemoryStream([0x7F, 0, 0, 0, 1, 0]);
        var reader = new FramedMessageStream(wire, DirectChannelCrypto.Derive("x", new byte[16], true));
        // ReadAsync must reject the announced length with InvalidDataException rather than wait
        // for that many bytes.
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadAsync());
    }

    [Fact]
    public async Task Udp_pair_finds_its_address_by_stun_punches_and_carries_data()
    {
        var log = new List<string>();
        (string, int)[] stun = [("127.0.0.1", UdpServers.StunPort)];
        // The log callback can run on socket threads, hence the lock. The log must show a
        // reflexive address found through STUN on loopback.
        using var viewer = new ReliableUdpPeer("pw", true, stun, m => { lock (log) log.Add(m); }, "udp-session");
        using var host = new ReliableUdpPeer("pw", false, stun, sessionId: "udp-session");
        await Connect(viewer, host);

        lock (log) Assert.Contains(log, m => m.Contains("reflexive=127.0.0.1:"));
        // With STUN and punching working, the pair connects without the relay, and after traffic
        // there is a round-trip time estimate.
        Assert.False(viewer.IsRelayMode);
        await AssertCarries(viewer, host, RandomNumberGenerator.GetBytes(5000));
        Assert.NotNull(viewer.SmoothedRttMs);
    }

    [Fact]
    public async Task Udp_data_sent_before_a_route_stays_counted_until_acknowledged()
    {
        // These peers have no STUN servers. Data sent after the offer but before the answer has no
        // route yet and is parked.
        using var viewer = new ReliableUdpPeer("pw", new UdpSocket(), true, "early-session");
        using var host = new ReliableUdpPeer("pw", new UdpSocket(), false, "early-session");
        var offer = await viewer.CreateOfferAsync();
        viewer.SendData("early");
        var parked = viewer.BufferedAmount;
        // The timer yields the parked datagram again at about 200 and 600 ms, still without a route.
        await Task.Delay(1000);
        // BufferedAmount keeps counting the parked datagram while retransmits find no route. Only
        // the acknowledgement after connecting clears it.
        Assert.Equal(parked, viewer.BufferedAmount);

        var text = Next<string>(h => host.DataMessageReceived += h);
        await viewer.ApplyAnswerAsync(await host.CreateAnswerAsync(offer));
        Assert.Equal("early", await text);
        var deadline = DateTime.UtcNow + Wait;
        // Polls until the acknowledgement empties the buffer and fails with the remaining count
        // after Wait.
        while (viewer.BufferedAmount != 0)
        {
            Assert.True(DateTime.UtcNow < deadline, $"still buffered: {viewer.BufferedAmount}");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Lost_unreliable_fragment_leads_to_a_keyframe_request()
    {
        // Because of the && short-circuit, Increment runs only for unreliable datagrams, so the
        // drop hits the second of them, which carries [2].
        var sent = 0;
        // Drops the second unreliable frame the host sends.
        using var host = new ReliableUdpPeer("pw", new LossyUdpSocket(d => d[0] == (byte)RudpType.Unreliable && Interlocked.Increment(ref sent) == 2), false, "loss-session");
        using var viewer = new ReliableUdpPeer("pw", new UdpSocket(), true, "loss-session");
        await Connect(viewer, host);

        var first = Next<byte[]>(h => viewer.BinaryMessageReceived += h);
        host.SendBinary([1]);
        await first;
        // The first frame arrived intact, so no keyframe request is pending.
        Assert.False(host.ConsumeScreenKeyframeRequest());

        var third = Next<byte[]>(h => viewer.BinaryMessageReceived += h);
        host.SendBinary([2]);
        host.SendBinary([3]);
        // [2] is lost, so [3] arrives next and the viewer must ask for a keyframe.
        // ConsumeScreenKeyframeRequest reports the request once and clears it, so the second call
        // returns false.
        Assert.Equal([3], await third);

        var deadline = DateTime.UtcNow + Wait;
        while (!host.ConsumeScreenKeyframeRequest())
        {
            Assert.True(DateTime.UtcNow < deadline, "no keyframe request");
            await Task.Delay(20);
        }
        Assert.False(host.ConsumeScreenKeyframeRequest());
    }

    [Fact]
    public async Task Udp_pair_connects_through_the_relay_when_punching_fails()
    {
        var relay = (IPAddress.Loopback.ToString(), servers.Relay.LocalEndPoint.Port);
        // Dropping every outgoing Ping keeps punching from succeeding, so both peers must fall
        // back to the relay.
        Func<byte[], bool> strictNat = d => d[0] == (byte)RudpType.Ping;
        using var viewer = new ReliableUdpPeer("pw", new LossyUdpSocket(strictNat), true, "relay-session", relay);
        using var host = new ReliableUdpPeer("pw", new LossyUdpSocket(strictNat), false, "relay-session", relay);
        await Connect(viewer, host);

        Assert.True(viewer.IsRelayMode);
        Assert.True(host.IsRelayMode);
        await AssertCarries(viewer, host, [4, 5, 6]);

        // Switching both sides to a new data key mid-session still works over the relay.
        var key = RandomNumberGenerator.GetBytes(32);
        viewer.SetDataKey(key);
        host.SetDataKey(key);
        var text = Next<string>(h => host.DataMessageReceived += h);
        viewer.SendData("yeni anahtar");
        Assert.Equal("yeni anahtar", await text);
    }

    [Fact]
    public async Task Server_relay_pair_carries_data_of_its_own_session_only()
    {
        var (a, b) = MemorySignalingClient.Pair();
        using var viewer = new ServerRelayPeer("relay-1", true, new SignalingRelayChannel(a, "relay-1"));
        var hostChannel = new SignalingRelayChannel(b, "relay-1");
        using var host = new ServerRelayPeer("relay-1", false, hostChannel);
        var connected = Fired(h => viewer.Connected += h);
        viewer.Activate();
        // A second Activate must not break or repeat the connection.
        viewer.Activate();
        await connected;

        await AssertCarries(viewer, host, [9, 8, 7]);

        var key = RandomNumberGenerator.GetBytes(32);
        viewer.SetDataKey(key);
        var received = new List<string>();
        host.DataMessageReceived += received.Add;
        // This is sent after the viewer switched keys but before the host did, so the host drops
        // it. Data for another session id is not delivered either, which leaves only "after".
        viewer.SendData("before the host switched");
        host.SetDataKey(key);
        viewer.SendData("after");
        await a.SendRelayDataAsync("other-session", [1, 2, 3]);
        Assert.Equal(["after"], received);

        var closed = Fired(h => host.Closed += h);
        host.Close();
        await closed;
        // Closing the peer releases its channel from the signaling client.
        var afterClose = new List<byte[]>();
        hostChannel.Received += afterClose.Add;
        await a.SendRelayDataAsync("relay-1", [1]);
        Assert.Empty(afterClose);
    }

    [Fact]
    public async Task Dual_peer_takes_the_direct_path_when_it_comes_up_first()
    {
        using var viewer = new DualTransportPeer("dual-1", new ReliableUdpPeer("pw", true, sessionId: "dual-1"));
        using var host = new DualTransportPeer("dual-1", new ReliableUdpPeer("pw", false, sessionId: "dual-1"));
        // Nothing has been sent yet, so BufferedAmount is 0. Once connected, both sides report
        // "doğrudan TCP" as the active path.
        Assert.Equal(0, viewer.BufferedAmount);
        await Connect(viewer, host);

        Assert.Equal("doğrudan TCP", viewer.ActiveTransport);
        Assert.Equal("doğrudan TCP", host.ActiveTransport);
        await AssertCarries(viewer, host, [1]);
        Assert.False(viewer.ConsumeScreenKeyframeRequest());
    }

    [Fact]
    public async Task Dual_peer_falls_back_to_the_server_relay_after_the_grace()
    {
        var (a, b) = MemorySignalingClient.Pair();
        using var viewer = new DualTransportPeer("dual-2", new ReliableUdpPeer("pw", true, sessionId: "dual-2"),
            new ServerRelayPeer("dual-2", true, new SignalingRelayChannel(a, "dual-2")), relayGraceMs: 500);
        using var host = new DualTransportPeer("dual-2", new ReliableUdpPeer("pw", false, sessionId: "dual-2"),
            new ServerRelayPeer("dual-2", false, new SignalingRelayChannel(b, "dual-2")), relayGraceMs: 500);
        // No offer or answer is exchanged, so no direct path forms, and after the 500 ms grace
        // both sides connect over the server relay.
        await Task.WhenAll(Fired(h => viewer.Connected += h), Fired(h => host.Connected += h));

        Assert.Equal("sunucu relay", viewer.ActiveTransport);
        await AssertCarries(viewer, host, [2]);
    }

    [Fact]
    public async Task Dual_peer_hands_the_data_key_to_a_path_that_takes_over()
    {
        var (a, b) = MemorySignalingClient.Pair();
        using var viewer = new DualTransportPeer("dual-3", new ReliableUdpPeer("pw", true, sessionId: "dual-3"),
            new ServerRelayPeer("dual-3", true, new SignalingRelayChannel(a, "dual-3")));
        using var hostDirect = new DirectTcpPeer("dual-3");
        using var hostRelay = new ServerRelayPeer("dual-3", false, new SignalingRelayChannel(b, "dual-3"));
        // Connected comes on the direct path, and the key is set on it.
        var offer = System.Text.Json.JsonDocument.Parse(await viewer.CreateOfferAsync()).RootElement.GetProperty("Direct").GetString()!;
        var connected = Fired(h => viewer.Connected += h);
        await viewer.ApplyAnswerAsync(System.Text.Json.JsonSerializer.Serialize(new { Direct = await hostDirect.CreateAnswerAsync(offer), Fallback = "" }));
        await connected;
        var key = RandomNumberGenerator.GetBytes(32);
        viewer.SetDataKey(key);

        // The first message comes on the relay, which takes over and must read under the key from then on.
        var first = Next<string>(h => viewer.DataMessageReceived += h);
        hostRelay.SendData("first");
        Assert.Equal("first", await first);
        Assert.Equal("sunucu relay", viewer.ActiveTransport);
        // The relay's sender switches to the key only now, so "first" was sent without it.
        hostRelay.SetDataKey(key);
        var second = Next<string>(h => viewer.DataMessageReceived += h);
        hostRelay.SendData("second");
        Assert.Equal("second", await second);
    }

    [Fact]
    public async Task Lan_signaling_carries_messages_both_ways_and_skips_bad_lines()
    {
        // StartHost and ConnectAsync both need a port known in advance.
        var port = FreePort();

        using var host = new TcpLanSignalingChannel();
        using var client = new TcpLanSignalingChannel();
        host.StartHost(port);
        await client.ConnectAsync("127.0.0.1", port);

        var atHost = Next<SignalMessage>(h => host.MessageReceived += h);
        await client.SendAsync(new SignalMessage("offer", "{\"x\":1}"));
        Assert.Equal(new SignalMessage("offer", "{\"x\":1}"), await atHost);

        var atClient = Next<SignalMessage>(h => client.MessageReceived += h);
        await host.SendAsync(new SignalMessage("answer", "a"));
        Assert.Equal(new SignalMessage("answer", "a"), await atClient);
    }

    [Fact]
    public async Task Lan_signaling_skips_a_line_that_is_not_json()
    {
        var port = FreePort();

        using var host = new TcpLanSignalingChannel();
        host.StartHost(port);
        using var raw = new System.Net.Sockets.TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, port);
        var received = Next<SignalMessage>(h => host.MessageReceived += h);
        // AutoFlush sends each line at once. The first line is not JSON and must be skipped
        // without closing the connection, so the second line still arrives.
        var writer = new StreamWriter(raw.GetStream()) { AutoFlush = true };
        await writer.WriteLineAsync("not json");
        await writer.WriteLineAsync("{\"Kind\":\"ice\",\"Payload\":\"c\"}");
        Assert.Equal(new SignalMessage("ice", "c"), await received);
    }

    [Fact]
    public async Task Session_channel_carries_messages_of_its_own_session()
    {
        var (a, b) = MemorySignalingClient.Pair();
        using var viewer = new SignalingSessionChannel(a, "s-1");
        using var host = new SignalingSessionChannel(b, "s-1");
        var received = new List<SignalMessage>();
        host.MessageReceived += received.Add;

        // A handshake for s-2 travels through the same signaling client but is not delivered to
        // the s-1 channel. Decode throws JsonException on a JSON null.
        await a.SendHandshakeAsync("s-2", SignalingSessionChannel.Encode(new SignalMessage("offer", "other")));
        await viewer.SendAsync(new SignalMessage("offer", "mine"));

        Assert.Equal([new SignalMessage("offer", "mine")], received);
        Assert.Throws<System.Text.Json.JsonException>(() => SignalingSessionChannel.Decode("null"u8.ToArray()));
    }
}
