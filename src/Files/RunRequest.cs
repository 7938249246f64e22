namespace RemoteDesktop.Core.Files;

/// <summary>
/// A viewer's request to open a program on the host (HostOptions.RunProgram).
/// </summary>
public sealed record RunRequest(string Path, string? Arguments = null);
