using System;

namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Host-side microphone source. Raises one PacketReady per captured frame on a background thread.
/// Start returns an explicit outcome (MicStartResult), so the caller can tell the operator why the
/// microphone did not come on.
/// </summary>
public interface IMicrophoneSource : IDisposable
{
    /// <summary>Raised on a background thread when a mic frame is ready.</summary>
    event Action<byte[]> PacketReady;

    /// <summary>Raised on a background thread when the capture faults after a successful Start.</summary>
    event Action Faulted;

    /// <summary>Whether acoustic echo cancellation is active for this capture stream.</summary>
    EchoCancellationState EchoCancellation { get; }

    /// <summary>Starts capturing.</summary>
    MicStartResult Start();

    /// <summary>Stops capturing and releases the capture client.</summary>
    void Stop();
}
