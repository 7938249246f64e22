namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Replay protection mode for the inbound packet number.
/// </summary>
public enum ReplayMode : int
{
    /// <summary>No replay rule.</summary>
    None = 0,
    /// <summary>Sequential packet numbers.</summary>
    Sequential = 1,
    /// <summary>A window of received packet numbers.</summary>
    Window = 2
}
