// A host and a viewer in one process, on loopback: the host answers the viewer's offer over LAN
// signaling, challenges it with the session password, then sends a few encoded frames and a chat
// line; the viewer prints what it receives.
using System.Net;
using System.Net.Sockets;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;

var sessionId = Guid.NewGuid().ToString("N");
var password = SessionPassword.Generate();
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();

// ---- host ----
var salt = PasswordVerifier.CreateSalt();
var gate = new AuthGate(PasswordVerifier.DeriveKey(password, salt, PasswordVerifier.DefaultIterations), salt);
using var hostSignaling = new TcpLanSignalingChannel();
using var hostPeer = new DirectTcpPeer(sessionId);
hostSignaling.StartHost(port);
hostSignaling.MessageReceived += async m =>
{
    if (m.Kind == "offer")
        await hostSignaling.SendAsync(new SignalMessage("answer", await hostPeer.CreateAnswerAsync(m.Payload)));
};
hostPeer.Connected += () => hostPeer.SendData(ChannelMessageSerializer.Challenge(gate.Begin()));
hostPeer.DataMessageReceived += json =>
{
    var message = ChannelMessageSerializer.TryUnwrap(json);
    if (message?.Kind != ChannelMessage.ResponseKind)
        return;
    var result = gate.Submit(ChannelMessageSerializer.ReadResponse(message)!, out _, out var transportKey);
    hostPeer.SendData(ChannelMessageSerializer.Result(result));
    if (result != AuthResult.Ok)
        return;
    // Everything after the result goes under the key derived from the password, as the viewer's.
    hostPeer.SetDataKey(transportKey!);
    var encoder = new ScreenTileEncoder();
    for (var i = 0; i < 3; i++)
    {
        var screen = new byte[320 * 200 * 4];
        Array.Fill(screen, (byte)(60 + 60 * i));
        foreach (var packet in encoder.Encode(new CapturedFrame(320, 200, screen)))
            hostPeer.SendBinary(TilePacketSerializer.Serialize(packet));
    }
    hostPeer.SendData(ChannelMessageSerializer.ChatText("Merhaba, ekranım görünüyor mu?"));
};

// ---- viewer ----
using var viewerSignaling = new TcpLanSignalingChannel();
await viewerSignaling.ConnectAsync("127.0.0.1", port);
using var viewerPeer = new DirectTcpPeer(sessionId);
var viewer = new ClientSession(viewerPeer, viewerSignaling, password);
var chatArrived = new TaskCompletionSource();
viewer.Authenticated += () => Console.WriteLine("authenticated");
viewer.AuthenticationFailed += r => Console.WriteLine($"authentication failed: {r}");
viewer.FrameReady += f => Console.WriteLine($"frame {f.Width}x{f.Height}, first pixel {f.Bgra[0]}");
viewer.ChatTextReceived += t => { Console.WriteLine($"chat: {t}"); chatArrived.TrySetResult(); };
await viewer.StartAsync();

await chatArrived.Task.WaitAsync(TimeSpan.FromSeconds(30));
viewer.Stop();
