using System.Collections.Concurrent;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Tests;

/// <summary>
/// The host's side of a session, built from the library's pieces: it answers the offer with a
/// DirectTcpPeer, challenges with AuthGate and keeps every other message it receives.
/// </summary>
public sealed class SessionHost : IDisposable
{
    private const int Iterations = 1000;
    public DirectTcpPeer Peer { get; }
    public AuthGate Gate { get; }
    public BlockingCollection<ChannelMessage> Received { get; } = new();

    public SessionHost(string sessionId, string password, ILanSignalingChannel signaling)
    {
        var salt = PasswordVerifier.CreateSalt();
        Gate = new AuthGate(PasswordVerifier.DeriveKey(password, salt, Iterations), salt, Iterations);
        Peer = new DirectTcpPeer(sessionId);
        signaling.MessageReceived += async m =>
        {
            if (m.Kind == "offer")
                await signaling.SendAsync(new SignalMessage("answer", await Peer.CreateAnswerAsync(m.Payload)));
        };
        Peer.Connected += () => Peer.SendData(ChannelMessageSerializer.Challenge(Gate.Begin()));
        Peer.DataMessageReceived += json =>
        {
            var message = ChannelMessageSerializer.TryUnwrap(json)!;
            if (message.Kind == ChannelMessage.ResponseKind)
            {
                var result = Gate.Submit(ChannelMessageSerializer.ReadResponse(message)!, out _, out var transportKey);
                Peer.SendData(ChannelMessageSerializer.Result(result));
                if (transportKey != null) Peer.SetDataKey(transportKey);
            }
            else
                Received.Add(message);
        };
    }

    /// <summary>The next message of this kind, skipping the viewer's pings.</summary>
    public ChannelMessage Next(string kind)
    {
        while (Received.TryTake(out var message, TimeSpan.FromSeconds(15)))
            if (message.Kind == kind)
                return message;
        throw new TimeoutException(kind);
    }

    public void Dispose() => Peer.Dispose();
}
