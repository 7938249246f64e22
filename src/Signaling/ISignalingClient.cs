/*
 * Signaling connection interface. ConnectAsync takes the device identity, and RequestSessionAsync
 * asks for a session with a target device id. Handshake and relay payloads are sent per session
 * id, and EndSessionAsync ends a session. Incoming sessions, handshakes and relay data arrive
 * through events whose first argument is the session id.
 */
using RemoteDesktop.Core.Identity;

namespace RemoteDesktop.Core.Signaling;

public interface ISignalingClient : IAsyncDisposable
{
    event Action<string, string>? IncomingSession; // (sessionId, fromDeviceId)
    event Action<string, byte[]>? HandshakeReceived; // (sessionId, payload)

    System.Threading.Tasks.Task ConnectAsync(DeviceIdentity identity,
        CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<string> RequestSessionAsync(string targetDeviceId);
    System.Threading.Tasks.Task SendHandshakeAsync(string sessionId, byte[] payload);

    // Sinyalizasyon üzerinden aktarılan relay verisi
    event Action<string, byte[]>? RelayDataReceived; // (sessionId, payload)
    System.Threading.Tasks.Task SendRelayDataAsync(string sessionId, byte[] payload);

    /// <summary>Oturumu sonlandırır.</summary>
    System.Threading.Tasks.Task EndSessionAsync(string sessionId);
}
