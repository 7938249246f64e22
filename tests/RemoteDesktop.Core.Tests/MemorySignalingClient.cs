using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Tests;

/// <summary>The caller's signaling client, as an in-memory pair: what one sends the other raises.</summary>
public sealed class MemorySignalingClient : ISignalingClient
{
    private MemorySignalingClient _other = null!;

    public static (MemorySignalingClient, MemorySignalingClient) Pair()
    {
        var a = new MemorySignalingClient();
        var b = new MemorySignalingClient();
        a._other = b;
        b._other = a;
        return (a, b);
    }

    // The tests hand both ends one session id, so no session is ever requested.
    public event Action<string, string>? IncomingSession { add { } remove { } }
    public event Action<string, byte[]>? HandshakeReceived;
    public event Action<string, byte[]>? RelayDataReceived;

    public Task ConnectAsync(DeviceIdentity identity, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<string> RequestSessionAsync(string targetDeviceId) => throw new NotSupportedException();

    public Task SendHandshakeAsync(string sessionId, byte[] payload)
    {
        _other.HandshakeReceived?.Invoke(sessionId, payload);
        return Task.CompletedTask;
    }

    public Task SendRelayDataAsync(string sessionId, byte[] payload)
    {
        _other.RelayDataReceived?.Invoke(sessionId, payload);
        return Task.CompletedTask;
    }

    public Task EndSessionAsync(string sessionId) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
