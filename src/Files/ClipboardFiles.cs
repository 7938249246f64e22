/*
 * Moves clipboard files across a text channel. One side offers its existing files as name and size
 * entries, the other asks for one by index, and the offering side streams that file as base64
 * chunks and then sends one end message, which holds the error text or null. TryHandle sends
 * incoming messages to the events or starts a background send. Offer and SendContentAsync share
 * _offeredPaths, so an index always refers to the list from the most recent Offer call.
 */
using System.Collections.Concurrent;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Files;

public sealed record ClipboardFileEntry(string Name, long Size);
public sealed record ClipboardFileRequest(int Index);
public sealed record ClipboardFileChunk(int Index, string Data);
public sealed record ClipboardFileEnd(int Index, string? Error);

public sealed class ClipboardFileChannel
{
    /// <summary>
    /// 48 KiB per chunk; base64 turns 49,152 bytes into exactly 65,536 characters.
    /// </summary>
    private const int ChunkSize = 48 * 1024;

    private readonly Action<string> _sendRaw;

    // Teklif anındaki yollar — yalnızca bunlara gelen RequestContent'e yanıt verilir.
    private IReadOnlyList<string> _offeredPaths = Array.Empty<string>();

    public ClipboardFileChannel(Action<string> sendRaw)
    {
        _sendRaw = sendRaw;
    }

    public void Offer(IReadOnlyList<string> paths)
    {
        var entries = new List<ClipboardFileEntry>(paths.Count);
        // valid grows only next to entries, so entry i that the peer sees maps to
        // _offeredPaths[i].
        var valid = new List<string>(paths.Count);

        foreach (var path in paths)
        {
            // Klasör, olmayan yol ve hedefsiz symlink teklif edilmez.
            if (!File.Exists(path)) continue;

            var info = new FileInfo(path);
            entries.Add(new ClipboardFileEntry(info.Name, info.Length));
            valid.Add(path);
        }

        // Replaced before the empty check, so an offer with no existing files still makes all
        // earlier indices invalid.
        _offeredPaths = valid;

        if (entries.Count == 0) return;

        _sendRaw(ChannelMessageSerializer.ClipboardFilesOffer(entries));
    }

    public event Action<IReadOnlyList<ClipboardFileEntry>>? FilesOffered;
    public event Action<int, byte[]>? ContentChunk;
    public event Action<int, string?>? ContentCompleted;

    public void RequestContent(int index)
    {
        _sendRaw(ChannelMessageSerializer.ClipboardFilesRequest(new ClipboardFileRequest(index)));
    }

    public bool TryHandle(ChannelMessage message)
    {
        switch (message.Kind)
        {
            case ChannelMessage.ClipboardFilesOfferKind:
                FilesOffered?.Invoke(ChannelMessageSerializer.ReadClipboardFilesOffer(message));
                return true;

            case ChannelMessage.ClipboardFilesRequestKind:
                var request = ChannelMessageSerializer.ReadClipboardFilesRequest(message);
                // Not awaited: TryHandle returns at once, and SendContentAsync catches its own
                // exceptions. Several requests can stream at the same time, and every chunk
                // carries its index.
                _ = SendContentAsync(request.Index);
                return true;

            case ChannelMessage.ClipboardFilesChunkKind:
                var chunk = ChannelMessageSerializer.ReadClipboardFilesChunk(message);
                // A malformed Data string makes FromBase64String throw FormatException out of
                // TryHandle.
                ContentChunk?.Invoke(chunk.Index, Convert.FromBase64String(chunk.Data));
                return true;

            case ChannelMessage.ClipboardFilesEndKind:
                var end = ChannelMessageSerializer.ReadClipboardFilesEnd(message);
                ContentCompleted?.Invoke(end.Index, end.Error);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Whatever happens, it finishes by trying to send one End message. A null error means the
    /// whole file was sent.
    /// </summary>
    private async Task SendContentAsync(int index)
    {
        string? error = null;

        try
        {
            // Aralık denetimi "okuma başlamadan önce" anahtar: eksi/aşan
            // indeks dosya sisteminden hatayla değil burada kesilir.
            if (index < 0 || index >= _offeredPaths.Count)
            {
                error = "gecersiz dosya indeksi";
            }
            else
            {
                // Açma hatası da Error'a yansısın — tüm catch bloğu çağırana
                // "geçersiz indeks" demesin diye aralık dalı dışında.
                var path = _offeredPaths[index];

                await using var stream = File.OpenRead(path);

                var buffer = new byte[ChunkSize];
                int read;
                // A read can return fewer bytes than the buffer holds, and only those read bytes
                // are encoded. This must happen before the next read reuses the buffer.
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    _sendRaw(ChannelMessageSerializer.ClipboardFilesChunk(
                        new ClipboardFileChunk(index, Convert.ToBase64String(buffer, 0, read))));
                }
            }
        }
        catch (Exception ex)
        {
            // Chunks already sent are not taken back, so the receiver gets partial data and then
            // an End that carries this message.
            error = ex.Message;
        }

        // Transport kapandıysa End'in göndermesi kimseyi üzmez.
        try
        {
            _sendRaw(ChannelMessageSerializer.ClipboardFilesEnd(new ClipboardFileEnd(index, error)));
        }
        catch (Exception)
        {
        }
    }
}
