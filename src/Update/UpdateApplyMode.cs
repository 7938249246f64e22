namespace RemoteDesktop.Core.Update;

/// <summary>
/// How a platform applies an approved update.
/// </summary>
public enum UpdateApplyMode : int
{
    /// <summary>Ask before applying.</summary>
    Sor = 0,
    /// <summary>Apply automatically when no session is active.</summary>
    OturumYokkenOtomatik = 1
}
