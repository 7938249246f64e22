/*
 * Carries SignalMessage objects for one session over a signaling client's handshake messages.
 * Outgoing messages are serialized as UTF-8 JSON bytes. Incoming handshake payloads are filtered
 * by session id and decoded before they are raised as MessageReceived.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Signaling;

public sealed class SignalingSessionChannel : ILanSignalingChannel, IDisposable
{
    private readonly ISignalingClient _client;
    private readonly string _sessionId;

    public event Action<SignalMessage>? MessageReceived;

    public SignalingSessionChannel(ISignalingClient client, string sessionId)
    {
        _client = client;
        _sessionId = sessionId;
        _client.HandshakeReceived += OnHandshakeReceived;
    }

    public Task SendAsync(SignalMessage message)
        => _client.SendHandshakeAsync(_sessionId, Encode(message));

    private void OnHandshakeReceived(string sessionId, byte[] payload)
    {
        if (sessionId != _sessionId) return;
        // Decode throws JsonException for malformed JSON or a JSON null payload, and that
        // exception leaves this handler to whoever raised HandshakeReceived.
        MessageReceived?.Invoke(Decode(payload));
    }

    public static byte[] Encode(SignalMessage message)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));

    public static SignalMessage Decode(byte[] payload)
        => JsonSerializer.Deserialize<SignalMessage>(Encoding.UTF8.GetString(payload))
           ?? throw new JsonException("Geçersiz sinyalleşme yükü.");

    public void Dispose()
        => _client.HandshakeReceived -= OnHandshakeReceived;
}
