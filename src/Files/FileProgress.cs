namespace RemoteDesktop.Core.Files;

/// <summary>How much of a transfer has been written so far.</summary>
public sealed record FileProgress(string TransferId, string FileName, long Written, long ExpectedSize);
