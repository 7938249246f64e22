namespace RemoteDesktop.Core.Session;

/// <summary>
/// Phase of the controller-side restart wait.
/// </summary>
public enum RestartWaitStep : int
{
    /// <summary>
    /// Wait is zero, so a default RestartWaitStep reads as Wait.
    /// </summary>
    Wait = 0, TryConnect = 1, Expired = 2
}
