namespace RemoteDesktop.Core.Update;

/// <summary>
/// How an update check ended; UpdateResult carries the version and detail beside it.
/// </summary>
public enum UpdateOutcome
{
    UpToDate,
    Available,
    Failed
}
