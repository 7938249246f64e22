namespace RemoteDesktop.Core.Files;

/// <summary>The next bytes of a transfer, as base64.</summary>
public sealed record FileChunk(string TransferId, string Data);
