namespace RemoteDesktop.Core.Session;

/// <summary>
/// Host restart states.
/// </summary>
public enum RestartState : int
{
    /// <summary>
    /// Countdown is zero, so an unset RestartState reads as Countdown.
    /// </summary>
    Countdown = 0, Cancelled = 1, Starting = 2, Denied = 3
}
