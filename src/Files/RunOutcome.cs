namespace RemoteDesktop.Core.Files;

/// <summary>
/// What became of a RunRequest; Error is null when the program started.
/// </summary>
public sealed record RunOutcome(bool Started, string? Error = null);
