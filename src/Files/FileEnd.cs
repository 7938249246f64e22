namespace RemoteDesktop.Core.Files;

/// <summary>The sender has sent every chunk of the transfer.</summary>
public sealed record FileEnd(string TransferId);
