namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Outcome of <see cref="IMicrophoneSource.Start"/>, so the caller can tell the operator *why* the
/// microphone did not come on instead of failing silently.
/// </summary>
public enum MicStartResult
{
    /// <summary>Capture started and PacketReady will fire.</summary>
    Started,

    /// <summary>The OS refused microphone access.</summary>
    AccessDenied,

    /// <summary>No microphone / capture endpoint is available.</summary>
    NoDevice,

    /// <summary>Some other failure.</summary>
    Failed
}
