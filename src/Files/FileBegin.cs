namespace RemoteDesktop.Core.Files;

/// <summary>Starts a transfer: the sender's file name and the exact size that will follow.</summary>
public sealed record FileBegin(string TransferId, string FileName, long Size);
