/*
 * Carries text and binary messages between two peers over a server relay channel, behind the
 * IRtcPeer interface. Each outgoing message gets a one-byte kind prefix, is sealed by the current
 * DirectChannelCrypto and is handed to the relay. Each incoming relay frame is opened, split on
 * that byte and raised as a text or binary event. The offer, answer and ICE members do nothing.
 * The lifecycle is Activate, which raises Connected once, and Close, which detaches from the
 * relay, disposes it and raises Closed once.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Tunnels du lieu qua relay cua server thay vi UDP P2P (dung khi P2P/STUN
/// khong kha dung). Implement IRtcPeer nen khong can signaling hay ICE. Frame
/// container [kind(1)][payload(len)] (kind 0 = text, 1 = binary), bao bang
/// DirectChannelCrypto (khoa dan xuat tu sessionId + salt). The relay knows the session id, so
/// only the key that SetDataKey installs after authentication keeps it to ciphertext.
/// Nguoi tao goi Activate() sau khi relay san sang de Connected phat.
/// </summary>
public sealed class ServerRelayPeer : IRtcPeer, IDisposable
{
    private const byte KindText = 0;
    private const byte KindBinary = 1;

    private readonly IRelayChannel _relay;
    private readonly bool _isInitiator;
    /// <summary>
    /// Volatile because SetDataKey may swap the instance while OnReceived and Send run on other
    /// threads; each call uses whichever instance it reads.
    /// </summary>
    private volatile DirectChannelCrypto _crypto;
    /// <summary>
    /// These 0/1 flags are flipped with Interlocked.Exchange, so Connected and Closed each fire at
    /// most once even when calls race.
    /// </summary>
    private int _activated;
    private int _closed;

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<byte[]>? BinaryMessageReceived;
#pragma warning disable CS0067 // never used — relay transport doesn't support uncompressed frame streaming
    public event Action<CapturedFrame>? FrameReceived;
#pragma warning restore CS0067

    public ServerRelayPeer(string sessionId, bool isInitiator, IRelayChannel relay)
    {
        _relay = relay;
        _isInitiator = isInitiator;
        _crypto = DirectChannelCrypto.Derive(sessionId, DeriveSalt(sessionId), isInitiator);
        // Subscribed here and removed in Close, so frames that arrive before Activate are still
        // decoded and raised.
        _relay.Received += OnReceived;
    }

    // Salt cho khoa relay: 16 byte dau cua SHA256(sessionId).
    private static byte[] DeriveSalt(string sessionId)
    {
        // The salt depends only on the session id, so each end can compute the same value without
        // exchanging it.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sessionId));
        return hash[..16];
    }

    private void OnReceived(byte[] frame)
    {
        var plain = _crypto.Open(frame);
        // A null result from Open, or a plaintext with no kind byte, is dropped without raising
        // any event.
        if (plain == null || plain.Length < 1) return;
        var payload = plain[1..];
        // Only kind 1 is binary; any other kind byte, not just 0, is decoded as UTF-8 text.
        if (plain[0] == KindBinary) BinaryMessageReceived?.Invoke(payload);
        else DataMessageReceived?.Invoke(Encoding.UTF8.GetString(payload));
    }

    public void SendData(string message) => Send(KindText, Encoding.UTF8.GetBytes(message));

    public void SendBinary(byte[] payload) => Send(KindBinary, payload);

    public void SendFrame(CapturedFrame frame)
    {
        // no-op: relay does not carry uncompressed frames.
    }

    private void Send(byte kind, byte[] payload)
    {
        // After Close, sends are dropped silently instead of reaching a disposed relay.
        if (Volatile.Read(ref _closed) == 1) return;
        // The kind byte goes before the payload, so a 3-byte payload becomes 4 bytes with the kind
        // at index 0, and the whole thing is sealed.
        var plain = new byte[payload.Length + 1];
        plain[0] = kind;
        Buffer.BlockCopy(payload, 0, plain, 1, payload.Length);
        _relay.Send(_crypto.Seal(plain));
    }

    // Replaces the derived key with raw key bytes (not a Base64 string).
    public void SetDataKey(byte[] key)
    {
        if (Volatile.Read(ref _closed) == 1) return;
        _crypto = DirectChannelCrypto.FromKey(key, _isInitiator);
    }

    // Bytes the relay channel hasn't sent yet - paces frames to the real link.
    public long BufferedAmount => _relay.BufferedAmount;

    /// <summary>
    /// The signaling members return empty results because the relay path has no SDP exchange.
    /// </summary>
    public Task<string> CreateOfferAsync() => Task.FromResult(string.Empty);
    public Task<string> CreateAnswerAsync(string remoteOfferSdp) => Task.FromResult(string.Empty);
    public Task ApplyAnswerAsync(string remoteAnswerSdp) => Task.CompletedTask;
    public void AddIceCandidate(string candidateJson) { /* relay has no ICE */ }
    /// <summary>Tin hieu relay san sang: phat Connected (idempotent).</summary>
    public void Activate()
    {
        if (Volatile.Read(ref _closed) == 1) return;
        // Exchange returns the old flag, so only the first call raises Connected.
        if (Interlocked.Exchange(ref _activated, 1) == 0) Connected?.Invoke();
    }
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        // Detaches before disposing, so the relay no longer calls into this peer.
        _relay.Received -= OnReceived;
        (_relay as IDisposable)?.Dispose();
        Closed?.Invoke();
    }
    public void Dispose() => Close();
}
