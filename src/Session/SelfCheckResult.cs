namespace RemoteDesktop.Core.Session;

/// <summary>
/// Outcome of the local overlay's capture self-check. Three states, not
/// two: "overlay seen" and "don't know" are kept apart.
/// </summary>
public enum SelfCheckResult : int
{
    // the overlay is not in the captured image — protected
    Excluded = 0,
    // the overlay is visible in the captured image — not hidden
    Visible = 1,
    // no verdict
    Unknown = 2
}
