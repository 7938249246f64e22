namespace RemoteDesktop.Core.Session;

/// <summary>
/// Host-side policy answer to a handshake.
/// </summary>
public enum HostReply : int
{
    /// <summary>
    /// Responded is zero, so a default HostReply reads as Responded.
    /// </summary>
    Responded = 0, Ignored = 1, Busy = 2
}
