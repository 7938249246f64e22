namespace RemoteDesktop.Core.Update;

/// <summary>
/// Whether and how the update check may run on this installation.
/// </summary>
public enum UpdateGate : int
{
    /// <summary>No check may run.</summary>
    Disabled = 0,
    /// <summary>The update path does not apply to this installation.</summary>
    NotApplicable = 1,
    /// <summary>Only the legacy check may run.</summary>
    LegacyOnly = 2,
    /// <summary>The check may proceed.</summary>
    Proceed = 3
}
