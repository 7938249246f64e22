namespace RemoteDesktop.Core.Session.Chat;

/// <summary>
/// The session's chat lines in order. Lines come from the receive thread and the UI alike, so
/// every member takes the lock.
/// </summary>
public sealed class ChatConversation
{
    private readonly object _lock = new();
    private readonly List<ChatEntry> _entries = [];

    /// <summary>Null when the text is refused: empty, blank or over the message limit.</summary>
    public ChatEntry? Add(string text, bool outgoing)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > ChannelMessage.ChatTextMaxLength)
            return null;
        var entry = new ChatEntry(text, outgoing, DateTime.UtcNow);
        lock (_lock)
            _entries.Add(entry);
        return entry;
    }

    public void Clear()
    {
        lock (_lock)
            _entries.Clear();
    }
}
