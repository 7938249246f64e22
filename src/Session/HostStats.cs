namespace RemoteDesktop.Core.Session;

/// <summary>
/// The host's load counters, sent as the nine fields of a session.hoststats message.
/// </summary>
public readonly record struct HostStats(
    long CapturedFrames,
    long EmptyCaptures,
    long EncodedFrames,
    long CaptureMicros,
    long EncodeMicros,
    long SendMicros,
    long BackPressureHits,
    long CaptureWaitMicros,
    long CaptureCopyMicros);
