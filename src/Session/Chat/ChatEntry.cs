namespace RemoteDesktop.Core.Session.Chat;

/// <summary>One line of the session chat, as sent or received.</summary>
public sealed record ChatEntry(string Text, bool Outgoing, DateTime At);
