/*
 * Drives a ClientSession against a SessionHost over paired in-memory signaling clients, with a
 * DirectTcpPeer on the viewer side. The constructor gives both signaling channels, the host and
 * the viewer peer the same random session id. Each test connects with the host's password unless
 * it is checking a wrong one. Tests then push messages or binary packets from the host's peer and
 * wait on the matching session event through TransportTests.Next, or read what the viewer sent
 * through _host.Next. Dispose closes the host and the viewer peer after every test.
 */
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Tests;

public class ClientSessionTests : IDisposable
{
    /// <summary>
    /// The upper bound on waiting for the third cursor shape in the cursor test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A new id per test instance keeps one test's signaling apart from another's.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private readonly SessionHost _host;
    private readonly DirectTcpPeer _viewerPeer;
    private readonly SignalingSessionChannel _viewerSignaling;

    public ClientSessionTests()
    {
        var (viewerClient, hostClient) = MemorySignalingClient.Pair();
        _viewerSignaling = new SignalingSessionChannel(viewerClient, _sessionId);
        _host = new SessionHost(_sessionId, "Gizli-Parola-42", new SignalingSessionChannel(hostClient, _sessionId));
        _viewerPeer = new DirectTcpPeer(_sessionId);
    }

    public void Dispose()
    {
        _host.Dispose();
        _viewerPeer.Dispose();
    }

    private static Task<T> Next<T>(Action<Action<T>> subscribe) => TransportTests.Next(subscribe);

    private async Task<ClientSession> Connect(string password = "Gizli-Parola-42", string? files = null, IVideoDecoderFactory? video = null)
    {
        // LocalVersion is set before StartAsync; the first test reads it back from the version
        // message the viewer sends to the host.
        var session = new ClientSession(_viewerPeer, _viewerSignaling, password, files, video) { LocalVersion = "5.1.0" };
        // The handler is attached before StartAsync, so an authentication that finishes during the
        // start is not missed.
        var authenticated = Next<bool>(h => session.Authenticated += () => h(true));
        await session.StartAsync();
        await authenticated;
        return session;
    }

    [Fact]
    public async Task Right_password_authenticates_and_the_encoded_frame_arrives()
    {
        var session = await Connect();
        // After authenticating, the viewer sends its LocalVersion to the host.
        Assert.Equal("5.1.0", ChannelMessageSerializer.ReadVersion(_host.Next(ChannelMessage.VersionKind)));

        var screen = CodecTests.TextScreen(200, 130, 7);
        var frame = Next<CapturedFrame>(h => session.FrameReady += h);
        // The screen is encoded into tile packets the way the host would and sent as binary; the
        // viewer decodes them into a single frame.
        foreach (var packet in new ScreenTileEncoder().Encode(new CapturedFrame(200, 130, screen)))
            _host.Peer.SendBinary(TilePacketSerializer.Serialize(packet));
        Assert.Equal(screen, (await frame).Bgra);
        // Exactly one frame was decoded, even if the encoder spread the screen over several
        // packets.
        Assert.Equal(1, session.DiagFramesDecoded);
        session.Stop();
    }

    [Fact]
    public async Task Wrong_password_fails_authentication()
    {
        var session = new ClientSession(_viewerPeer, _viewerSignaling, "yanlis");
        var failed = Next<AuthResult>(h => session.AuthenticationFailed += h);
        // Fails the test if a wrong password ever authenticates.
        session.Authenticated += () => Assert.Fail("authenticated with a wrong password");
        await session.StartAsync();
        Assert.Equal(AuthResult.WrongPassword, await failed);
    }

    [Fact]
    public async Task Chat_clipboard_and_host_notices_arrive_until_the_peer_closes()
    {
        var session = await Connect();

        // Chat that is only whitespace is refused and not sent.
        Assert.False(session.SendChatText("   "));
        Assert.True(session.SendChatText("Merhaba"));
        Assert.Equal("Merhaba", ChannelMessageSerializer.ReadChatText(_host.Next(ChannelMessage.ChatTextKind)));
        session.SendClipboardText("kopya");
        Assert.Equal("kopya", _host.Next(ChannelMessage.ClipboardTextKind).Payload);

        var chat = Next<string>(h => session.ChatTextReceived += h);
        _host.Peer.SendData(ChannelMessageSerializer.ChatText(new string('a', 2500)));
        // Incoming chat of 2500 characters is cut to 2000 before the event is raised.
        Assert.Equal(2000, (await chat).Length);

        // All handlers are attached before the host sends anything, so no message can arrive
        // before its listener exists.
        var clipboard = Next<string>(h => session.ClipboardTextReceived += h);
        var stats = Next<HostStats>(h => session.HostStatsReceived += h);
        var monitors = Next<MonitorList>(h => session.MonitorListReceived += h);
        var version = Next<string>(h => session.RemoteVersionReceived += h);
        var expired = Next<bool>(h => session.SessionExpired += () => h(true));
        _host.Peer.SendData(ChannelMessageSerializer.ClipboardText("pano"));
        _host.Peer.SendData(ChannelMessageSerializer.HostStats(new HostStats(1, 2, 3, 4, 5, 6, 7, 8, 9)));
        _host.Peer.SendData(ChannelMessageSerializer.MonitorList(new MonitorList(1, [new MonitorDescriptor(0, 800, 600, true), new MonitorDescriptor(1, 1024, 768, false)])));
        _host.Peer.SendData(ChannelMessageSerializer.Version("6.0"));
        _host.Peer.SendData(ChannelMessageSerializer.SessionExpired());
        Assert.Equal("pano", await clipboard);
        Assert.Equal(new HostStats(1, 2, 3, 4, 5, 6, 7, 8, 9), await stats);
        Assert.Equal(1024, (await monitors).Monitors[1].Width);
        Assert.Equal("6.0", await version);
        Assert.True(await expired);

        session.SelectMonitor(1);
        Assert.Equal(1, ChannelMessageSerializer.ReadSelectMonitor(_host.Next(ChannelMessage.SelectMonitorKind)));

        // Once the host closes its peer, the viewer peer raises Closed and sending chat returns
        // false.
        var closed = Next<bool>(h => _viewerPeer.Closed += () => h(true));
        _host.Peer.Close();
        await closed;
        Assert.False(session.SendChatText("kimse yok"));
    }

    [Fact]
    public async Task Cursor_reference_is_resolved_from_the_cache()
    {
        var session = await Connect();
        var shapes = new List<CursorShape>();
        var third = new TaskCompletionSource();
        // Shapes may be raised off the test thread, so the list is locked, and the task completes
        // when the third shape arrives.
        session.CursorShapeReceived += s => { lock (shapes) { shapes.Add(s); if (shapes.Count == 3) third.TrySetResult(); } };

        var arrow = new CursorShape("arrow", 1, 1, 2, 2, Enumerable.Repeat((byte)200, 16).ToArray());
        _host.Peer.SendData(ChannelMessageSerializer.CursorShape(arrow));
        // Five shapes are sent but only three events are expected: the unknown id with no pixels
        // and the 4×4 shape with 3 bytes instead of 64 raise no event.
        _host.Peer.SendData(ChannelMessageSerializer.CursorShape(new CursorShape("unknown", 0, 0, 2, 2, [])));
        _host.Peer.SendData(ChannelMessageSerializer.CursorShape(new CursorShape("broken", 0, 0, 4, 4, [1, 2, 3])));
        _host.Peer.SendData(ChannelMessageSerializer.CursorShape(arrow.AsReference()));
        _host.Peer.SendData(ChannelMessageSerializer.CursorShape(CursorShape.Hidden));
        await third.Task.WaitAsync(Wait);

        // The second shape seen is the reference, now carrying the arrow's pixels from the cache.
        Assert.Equal(arrow.Bgra, shapes[1].Bgra);
        Assert.True(shapes[2].IsHidden);
    }

    private sealed class PassThroughVideo : IVideoDecoderFactory
    {
        /// <summary>
        /// Records every size a decoder was asked for, so the test can show that one decoder served
        /// both packets.
        /// </summary>
        public List<(int, int)> Created { get; } = [];

        public IVideoDecoder? TryCreate(int width, int height)
        {
            Created.Add((width, height));
            return new Decoder(width, height);
        }

        // Stands in for a real H.264 decoder: the "NAL" here is the raw picture.
        private sealed class Decoder(int width, int height) : IVideoDecoder
        {
            public int Width => width;
            public int Height => height;
            /// <summary>
            /// Decoding succeeds only when the input is exactly width × height × 4 bytes; for 32×16
            /// that is 2048.
            /// </summary>
            public bool TryDecode(byte[] nal, out byte[] bgra) { bgra = nal; return nal.Length == width * height * 4; }
            public void Dispose() { }
        }
    }

    [Fact]
    public async Task H264_packet_reaches_the_callers_decoder()
    {
        var video = new PassThroughVideo();
        var session = await Connect(video: video);
        // Given a decoder factory, the viewer advertises the H264 capability to the host.
        Assert.True(ChannelMessageSerializer.HasCapability(_host.Next(ChannelMessage.CapabilitiesKind), ChannelMessage.H264Capability));

        var picture = CodecTests.TextScreen(32, 16, 8);
        var frame = Next<CapturedFrame>(h => session.FrameReady += h);
        // The three-byte packet fails to decode and raises no frame, so the frame awaited is the
        // full picture.
        _host.Peer.SendBinary(H264PacketSerializer.Serialize(32, 16, [1, 2, 3]));
        _host.Peer.SendBinary(H264PacketSerializer.Serialize(32, 16, picture));
        Assert.Equal(picture, (await frame).Bgra);
        // Only one decoder was created, for 32×16, although two packets arrived.
        Assert.Equal([(32, 16)], video.Created);
        // A packet with a width of zero reads back as null.
        Assert.Null(H264PacketSerializer.TryDeserialize(H264PacketSerializer.Serialize(0, 16, [])));
    }

    [Fact]
    public async Task File_from_the_host_arrives_under_a_safe_free_name()
    {
        var folder = Directory.CreateTempSubdirectory("rd-files-").FullName;
        File.WriteAllText(Path.Combine(folder, "rapor.txt"), "eski");
        var session = await Connect(files: folder);

        // The sent name climbs out of the folder with ../../. Only the file name is kept, and
        // because rapor.txt is taken the file arrives as "rapor (1).txt".
        _host.Peer.SendData(ChannelMessageSerializer.FileBegin(new FileBegin("t1", "../../rapor.txt", 5)));
        _host.Peer.SendData(ChannelMessageSerializer.FileChunk(new FileChunk("t1", Convert.ToBase64String("yeni!"u8.ToArray()))));
        _host.Peer.SendData(ChannelMessageSerializer.FileEnd(new FileEnd("t1")));

        var arrived = Path.Combine(folder, "rapor (1).txt");
        // The file is written off the test thread, so the test polls up to 300 times at 20 ms,
        // about six seconds.
        for (var i = 0; i < 300 && !File.Exists(arrived); i++)
            await Task.Delay(20);
        Assert.Equal("yeni!", File.ReadAllText(arrived));
        Assert.Equal("eski", File.ReadAllText(Path.Combine(folder, "rapor.txt")));
        // Exactly two files are in the folder: the old one and the one that arrived.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public async Task Silent_host_raises_peer_lost()
    {
        var session = await Connect();
        var lost = Next<bool>(h => session.PeerLost += () => h(true));
        // The host takes the viewer's ping but never answers it, and the session then raises
        // PeerLost.
        Assert.Equal(ChannelMessage.PingKind, _host.Next(ChannelMessage.PingKind).Kind);
        Assert.True(await lost);
    }
}
