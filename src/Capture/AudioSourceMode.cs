namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Which audio source is actually delivering samples — for the debug overlay.
/// </summary>
public enum AudioSourceMode { Unknown, ProcessLoopback, SystemLoopback }
