/*
 * Presents a signaling client's relay stream for one session as an IRelayChannel. Incoming relay
 * data is passed on only when its session id matches. Sends start without waiting, and a byte
 * counter tracks how much is still in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Signaling;

public sealed class SignalingRelayChannel : IRelayChannel, IDisposable
{
    private readonly ISignalingClient _signaling;
    private readonly string _sessionId;

    // Gönderimi henüz tamamlanmamış toplam bayt.
    private long _pendingBytes;
    /// <summary>
    /// Example: after two 1000-byte Send calls this reads 2000, then drops by 1000 as each send
    /// completes or fails, giving callers a measure of the backlog.
    /// </summary>
    public long BufferedAmount => Volatile.Read(ref _pendingBytes);

    public event Action<byte[]>? Received;

    public SignalingRelayChannel(ISignalingClient signaling, string sessionId)
    {
        _signaling = signaling;
        _sessionId = sessionId;
        _signaling.RelayDataReceived += OnRelayData;
    }

    private void OnRelayData(string sessionId, byte[] payload)
    {
        if (sessionId == _sessionId)
        {
            Received?.Invoke(payload);
        }
    }

    public void Send(byte[] payload)
    {
        // Counted before the send starts, so the backlog shows up as soon as Send returns.
        Interlocked.Add(ref _pendingBytes, payload.Length);
        _ = SendSafeAsync(payload);
    }

    private async Task SendSafeAsync(byte[] payload)
    {
        try
        {
            await _signaling.SendRelayDataAsync(_sessionId, payload);
        }
        catch (Exception)
        {
            // Gönderim hataları yok sayılır.
        }
        finally
        {
            // Decremented in finally so failed sends are removed from the count too; without this,
            // each failure would inflate BufferedAmount for good.
            Interlocked.Add(ref _pendingBytes, -payload.Length);
        }
    }

    public void Dispose()
    {
        // Stops delivery of incoming data; sends already started still run and still adjust the
        // counter.
        _signaling.RelayDataReceived -= OnRelayData;
    }
}
