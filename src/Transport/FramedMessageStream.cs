/*
 * Sends and receives sealed, length-prefixed frames over one shared stream. WriteAsync seals the
 * payload with DirectChannelCrypto, then writes a five-byte header (sealed length as big-endian
 * Int32, then the kind byte) and the sealed bytes under a semaphore. ReadAsync reads that header,
 * checks the length, reads exactly that many bytes and opens them. Reads take no lock.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Paylaşılan bir akış üzerindeki şifrelenmiş çerçeveli mesajlar: [uzunluk (4 bayt, big-endian)] [tür (1 bayt)] [şifreli çerçeve].
/// Yazmalar bir kilitle sıraya konur.
/// </summary>
public sealed class FramedMessageStream
{
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes, the largest sealed length ReadAsync accepts.
    /// </summary>
    public const int MaxFrameSize = 8 * 1024 * 1024;
    private const int HeaderSize = 4 + 1;

    private readonly Stream _stream;
    private readonly DirectChannelCrypto _crypto;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public FramedMessageStream(Stream stream, DirectChannelCrypto crypto)
    {
        _stream = stream;
        _crypto = crypto;
    }

    public async Task WriteAsync(FrameKind kind, ReadOnlyMemory<byte> payload, CancellationToken token = default)
    {
        // Sealing happens before the lock is taken, so encryption does not hold up other writers.
        var sealedFrame = _crypto.Seal(payload.Span);

        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteInt32BigEndian(header, sealedFrame.Length);
        header[4] = (byte)kind;

        // Header, body and flush all run under one lock, so frames from concurrent writers never
        // interleave on the stream.
        await _writeLock.WaitAsync(token);
        try
        {
            await _stream.WriteAsync(header, token);
            await _stream.WriteAsync(sealedFrame, token);
            await _stream.FlushAsync(token);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Bir sonraki çerçeveyi okur; akış kapanmışsa null döner.</summary>
    public async Task<(FrameKind Kind, byte[] Payload)?> ReadAsync(CancellationToken token = default)
    {
        var header = new byte[HeaderSize];
        if (!await ReadExactAsync(header, token)) return null;

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // The kind byte is cast as it is; any value from 0 to 255 is passed on.
        var kind = (FrameKind)header[4];
        // A sealed frame holds at least the nonce and tag; anything shorter or above MaxFrameSize
        // throws instead of being read.
        if (length < DirectChannelCrypto.Overhead || length > MaxFrameSize)
            throw new InvalidDataException($"Geçersiz çerçeve uzunluğu: {length}");

        var sealedFrame = new byte[length];
        // A stream that ends partway through a frame also gives null, the same as a clean close
        // between frames.
        if (!await ReadExactAsync(sealedFrame, token)) return null;

        var payload = _crypto.Open(sealedFrame)
                       ?? throw new InvalidDataException("Çerçeve çözülemedi (kurcalanmış ya da yanlış şifre).");
        return (kind, payload);
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await _stream.ReadAsync(buffer.AsMemory(read), token);
            // A zero-byte read means the stream has ended.
            if (count <= 0) return false;
            read += count;
        }
        return true;
    }
}
