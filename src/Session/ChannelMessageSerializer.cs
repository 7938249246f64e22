/*
 * Turns typed session messages into JSON text and back. Every outgoing message is a serialized
 * ChannelMessage envelope. Wrap first serializes structured payloads (auth, monitor list, cursor,
 * clipboard files, file transfer) to JSON and stores that as an escaped string in Payload. Text,
 * version, capability, stats, monitor index and screen tiles use plain string formats. A receiver
 * calls TryUnwrap on the raw text, dispatches on Kind, then calls the matching Read method, which
 * runs Unwrap or parses the string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Files;

namespace RemoteDesktop.Core.Session;

public static class ChannelMessageSerializer
{
    /// <summary>
    /// Shared by the outer envelope and the inner payloads; the enum converter writes and reads
    /// enums by name, so both ends must use the same converter.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Challenge(AuthChallenge challenge) => Wrap(ChannelMessage.ChallengeKind, challenge);
    public static string Response(AuthResponse response) => Wrap(ChannelMessage.ResponseKind, response);
    public static string Result(AuthResult result) => Wrap(ChannelMessage.ResultKind, result);
    /// <summary>
    /// The text goes into Payload as is, with no inner JSON layer, so ReadClipboardText just
    /// returns Payload.
    /// </summary>
    public static string ClipboardText(string text) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.ClipboardTextKind, text), Options);

    public static string? ReadClipboardText(ChannelMessage message) => message.Payload;

    // Oturum sohbeti: Payload düz metin (ClipboardText ile aynı sözleşme); okuma tarafı
    // metni ChatTextMaxLength karakterle sınırlar.
    public static string ChatText(string text) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.ChatTextKind, text), Options);

    public static string ReadChatText(ChannelMessage message)
    {
        string text = message.Payload ?? string.Empty;
        // Example: a 2500-character payload yields its first 2000 characters; shorter text,
        // including empty, comes back unchanged.
        return text.Length <= ChannelMessage.ChatTextMaxLength ? text : text.Substring(0, ChannelMessage.ChatTextMaxLength);
    }

    /// <summary>
    /// Carries no data; the Kind alone is the signal, as with Ping below.
    /// </summary>
    public static string SessionExpired() => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.SessionExpiredKind, string.Empty), Options);

    public static string Ping() => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.PingKind, string.Empty), Options);

    public static string Version(string version) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.VersionKind, version), Options);

    public static string? ReadVersion(ChannelMessage message) => message.Payload;

    public static string Capabilities(string capabilities) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.CapabilitiesKind, capabilities), Options);

    // Virgülle ayrılmış yetenek listesi; bilinmeyen token'lar yok sayılır.
    public static bool HasCapability(ChannelMessage message, string capability)
    {
        // Each item is trimmed and compared ignoring case, so a payload of "vp8, H264" matches
        // "h264"; an empty payload splits into one empty item and matches nothing but an empty
        // capability.
        foreach (string item in message.Payload.Split(','))
        {
            if (item.Trim().Equals(capability, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Payload noktalı virgülle ayrılmış dokuz sayaçtır; ilk yedisi zorunlu,
    // eksik ya da okunamayan 8. ve 9. alanlar sıfır kabul edilir.
    public static string HostStats(HostStats stats) => JsonSerializer.Serialize(
        new ChannelMessage(ChannelMessage.HostStatsKind, $"{stats.CapturedFrames};{stats.EmptyCaptures};{stats.EncodedFrames};{stats.CaptureMicros};{stats.EncodeMicros};{stats.SendMicros};{stats.BackPressureHits};{stats.CaptureWaitMicros};{stats.CaptureCopyMicros}"),
        Options);

    public static HostStats? ReadHostStats(ChannelMessage message)
    {
        string[] parts = message.Payload.Split(';');
        // Fewer than seven fields rejects the whole message.
        if (parts.Length < 7)
        {
            return null;
        }

        // Sized for all nine counters; any slot not filled below stays zero.
        long[] values = new long[9];
        for (int i = 0; i < 7; i++)
        {
            // If any of the first seven fields is not a whole number, the whole message is
            // rejected.
            if (!long.TryParse(parts[i], out values[i]))
            {
                return null;
            }
        }

        // Fields 8 and 9 are optional: "1;2;3;4;5;6;7" gives zero for both. A non-numeric 8th
        // field also gives zero, because TryParse writes zero on failure. Fields past the ninth
        // are ignored.
        for (int i = 7; i < 9 && i < parts.Length; i++)
        {
            long.TryParse(parts[i], out values[i]);
        }

        return new HostStats(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8]);
    }

    // Ekran karoları: Payload base64 kodlu ikili pakettir.
    public static string ScreenTiles(byte[] packet) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.ScreenTilesKind, Convert.ToBase64String(packet)), Options);
    /// <summary>
    /// Invalid base64 throws FormatException rather than returning null.
    /// </summary>
    public static byte[] ReadScreenTiles(ChannelMessage message) => Convert.FromBase64String(message.Payload);

    // Monitör seçimi: Payload değişmez kültürde yazılmış indekstir; okunamazsa -1.
    public static string MonitorList(MonitorList list) => Wrap(ChannelMessage.MonitorListKind, list);
    public static MonitorList ReadMonitorList(ChannelMessage message) => Unwrap<MonitorList>(message);
    public static string SelectMonitor(int index) => JsonSerializer.Serialize(new ChannelMessage(ChannelMessage.SelectMonitorKind, index.ToString(CultureInfo.InvariantCulture)), Options);
    /// <summary>
    /// Example: "2" gives 2, while "abc" or an empty payload gives -1; a payload of "-1" also gives
    /// -1, so the two cases look the same to callers.
    /// </summary>
    public static int ReadSelectMonitor(ChannelMessage message) => int.TryParse(message.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : -1;

    // İmleç biçimi: eksik Id ve Bgra alanları boş değerlere normalleştirilir.
    public static string CursorShape(CursorShape shape) => Wrap(ChannelMessage.CursorShapeKind, shape);
    public static CursorShape ReadCursorShape(ChannelMessage message)
    {
        CursorShape raw = Unwrap<CursorShape>(message);
        // A payload that left Id or Bgra null comes back with an empty string and an empty array,
        // so callers need no null checks on them.
        return raw with { Id = raw.Id ?? string.Empty, Bgra = raw.Bgra ?? Array.Empty<byte>() };
    }

    public static string ClipboardFilesOffer(IReadOnlyList<ClipboardFileEntry> files) => Wrap(ChannelMessage.ClipboardFilesOfferKind, files);
    public static string ClipboardFilesRequest(ClipboardFileRequest request) => Wrap(ChannelMessage.ClipboardFilesRequestKind, request);
    public static string ClipboardFilesChunk(ClipboardFileChunk chunk) => Wrap(ChannelMessage.ClipboardFilesChunkKind, chunk);
    public static string ClipboardFilesEnd(ClipboardFileEnd end) => Wrap(ChannelMessage.ClipboardFilesEndKind, end);
    public static IReadOnlyList<ClipboardFileEntry>? ReadClipboardFilesOffer(ChannelMessage m) => Unwrap<List<ClipboardFileEntry>>(m);
    public static ClipboardFileRequest? ReadClipboardFilesRequest(ChannelMessage m) => Unwrap<ClipboardFileRequest>(m);
    public static ClipboardFileChunk? ReadClipboardFilesChunk(ChannelMessage m) => Unwrap<ClipboardFileChunk>(m);
    public static ClipboardFileEnd? ReadClipboardFilesEnd(ChannelMessage m) => Unwrap<ClipboardFileEnd>(m);

    public static string FileBegin(FileBegin begin) => Wrap(ChannelMessage.FileBeginKind, begin);
    public static string FileChunk(FileChunk chunk) => Wrap(ChannelMessage.FileChunkKind, chunk);
    public static string FileEnd(FileEnd end) => Wrap(ChannelMessage.FileEndKind, end);
    public static string FileCancel(FileCancel cancel) => Wrap(ChannelMessage.FileCancelKind, cancel);
    public static FileBegin? ReadFileBegin(ChannelMessage m) => Unwrap<FileBegin>(m);
    public static FileChunk? ReadFileChunk(ChannelMessage m) => Unwrap<FileChunk>(m);
    public static FileEnd? ReadFileEnd(ChannelMessage m) => Unwrap<FileEnd>(m);
    public static FileCancel? ReadFileCancel(ChannelMessage m) => Unwrap<FileCancel>(m);

    public static ChannelMessage? TryUnwrap(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<ChannelMessage>(json, Options);
            // Returns null instead of throwing when the text is not valid JSON, decodes to JSON
            // null, or has a missing or empty Kind, so the caller can simply drop the frame.
            return string.IsNullOrEmpty(message?.Kind) ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static AuthChallenge? ReadChallenge(ChannelMessage message) => Unwrap<AuthChallenge>(message);
    public static AuthResponse? ReadResponse(ChannelMessage message) => Unwrap<AuthResponse>(message);
    public static AuthResult? ReadResult(ChannelMessage message) => Unwrap<AuthResult>(message);

    /// <summary>
    /// Double encoding: the payload is serialized first, and that JSON text becomes the Payload
    /// string, so the outer JSON holds it escaped, as in
    /// {"Kind":"auth.result","Payload":"{\"...\"}"}.
    /// </summary>
    private static string Wrap<T>(string kind, T payload) => JsonSerializer.Serialize(new ChannelMessage(kind, JsonSerializer.Serialize(payload, Options)), Options);

    /// <summary>
    /// Reverses Wrap's inner layer. Malformed JSON throws JsonException from the serializer, and a
    /// JSON null payload throws one here, so the nullable Read methods built on this throw instead
    /// of returning null.
    /// </summary>
    private static T Unwrap<T>(ChannelMessage message) => JsonSerializer.Deserialize<T>(message.Payload, Options)
        ?? throw new JsonException($"Geçersiz kimlik doğrulama yükü: {message.Kind}");
}
