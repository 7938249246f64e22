/*
 * Defines the envelope for every session-channel message: a Kind string naming the message type
 * and a Payload string whose format depends on that kind. The constants are the agreed Kind
 * values, plus a chat length limit and one capability token, which ChannelMessageSerializer uses
 * to build and read each message.
 */
namespace RemoteDesktop.Core.Session;

public record ChannelMessage(string Kind, string Payload)
{
    public const string ChallengeKind = "auth.challenge";
    public const string ResponseKind = "auth.response";
    public const string ResultKind = "auth.result";
    public const string ClipboardTextKind = "clipboard.text";
    public const string ChatTextKind = "chat.text";
    /// <summary>
    /// Chat payloads longer than this many characters are cut to this length when read; sending
    /// does not enforce it.
    /// </summary>
    public const int ChatTextMaxLength = 2000;
    public const string ScreenTilesKind = "screen.tiles";
    public const string CapabilitiesKind = "session.caps";
    /// <summary>
    /// A token that can appear inside the comma-separated payload of a session.caps message; it is
    /// not a Kind.
    /// </summary>
    public const string H264Capability = "h264";
    public const string MonitorListKind = "monitor.list";
    public const string SelectMonitorKind = "monitor.select";
    public const string CursorShapeKind = "cursor.shape";
    public const string VersionKind = "session.version";
    public const string PingKind = "session.ping";
    public const string SessionExpiredKind = "session.expired";
    public const string HostStatsKind = "session.hoststats";
    public const string ClipboardFilesOfferKind = "clipboard.files.offer";
    public const string ClipboardFilesRequestKind = "clipboard.files.request";
    public const string ClipboardFilesChunkKind = "clipboard.files.chunk";
    public const string ClipboardFilesEndKind = "clipboard.files.end";
    public const string FileBeginKind = "file.begin";
    public const string FileChunkKind = "file.chunk";
    public const string FileEndKind = "file.end";
    public const string FileCancelKind = "file.cancel";
}
