namespace RemoteDesktop.Core.Session;

/// <summary>
/// Reason when privacy is enabled or released.
/// </summary>
public enum PrivacyReason : int
{
    /// <summary>
    /// Enabled is zero, so a default PrivacyReason reads as Enabled, not Unknown.
    /// </summary>
    Enabled = 0, AwaitingLocalApproval = 1, TurnedOff = 2, LocalEscape = 3,
    LocalDenied = 4, ScreenLocked = 5, SessionEnded = 6, LeaseExpired = 7,
    CaptureUnsafe = 8, NotAllowed = 9, Unsupported = 10, OwnedByOther = 11,
    Unknown = 12
}
