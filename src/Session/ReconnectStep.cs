namespace RemoteDesktop.Core.Session;

/// <summary>
/// Phase of a reconnect wait.
/// </summary>
public enum ReconnectStep : int
{
    /// <summary>
    /// Attempt is zero, so a default ReconnectStep reads as Attempt.
    /// </summary>
    Attempt = 0, GiveUpExhausted = 1, GiveUpBusy = 2, Done = 3
}
