namespace RemoteDesktop.Core.Files;

/// <summary>Either side drops a transfer; Reason is shown to the user.</summary>
public sealed record FileCancel(string TransferId, string? Reason);
