/*
 * Payload channel over signaling that exposes a BufferedAmount count. FrameKind tags frames as
 * Text 0 or Binary 1.
 */
namespace RemoteDesktop.Core.Transport;

/// <summary>Sinyalizasyon üzerinden relay veri kanalı.</summary>
public interface IRelayChannel
{
    void Send(byte[] payload);
    event Action<byte[]>? Received;
    long BufferedAmount { get; }
}

public enum FrameKind : byte { Text, Binary }
