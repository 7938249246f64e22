using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// Doğrudan kanalın uçtan uca şifrelemesi. Anahtar oturum parolasından ve
/// teklifle gelen rastgele tuzdan PBKDF2 ile türetilir; iletim AES-256-GCM
/// (12 bayt nonce + yük + 16 bayt doğrulama etiketi). Nonce'un ilk 4 baytı
/// yön etiketi, kalan 8 baytı artan sayaçtır; böylece iki yön aynı nonce'u
/// kullanmaz. Sunucu bu kanalı görmez: oturum parolasını bilmez.
/// </summary>
public sealed class DirectChannelCrypto
{
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int Overhead = NonceSize + TagSize;

    private const int KeySize = 32;
    private const int Iterations = 100_000;

    private readonly byte[] _key;
    private readonly uint _directionTag;
    private long _counter;

    private DirectChannelCrypto(byte[] key, uint directionTag)
    {
        _key = key;
        _directionTag = directionTag;
    }

    /// <summary>
    /// <paramref name="isInitiator"/> teklifi atan taraf için doğrudur; her iki
    /// tarafta aynı tuzla türetilen anahtar birbirine karışmasın diye iletişim
    /// yönü nonce'un ilk baytlarına yazılır.
    /// </summary>
    public static DirectChannelCrypto Derive(string password, byte[] salt, bool isInitiator)
    {
        using var deriver = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            HashAlgorithmName.SHA256);
        // Only the initiator gets direction 1; both sides must pass opposite flags or their nonces
        // overlap.
        return new DirectChannelCrypto(deriver.GetBytes(KeySize), isInitiator ? 1u : 2u);
    }

    /// <summary>IPC üzerinden devredilmiş ham anahtardan kanal kurar.</summary>
    public static DirectChannelCrypto FromKey(byte[] key, bool isInitiator)
    {
        if (key == null || key.Length != KeySize)
            throw new ArgumentException($"Anahtar {KeySize} bayt olmalı.", nameof(key));
        // The key is cloned, so later changes to the caller's array do not affect this channel.
        return new DirectChannelCrypto((byte[])key.Clone(), isInitiator ? 1u : 2u);
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        // Frame layout: nonce, then ciphertext of the same length as the plaintext, then the tag.
        // For a 100-byte plaintext that is 12 + 100 + 16 = 128 bytes.
        var frame = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = frame.AsSpan(0, NonceSize);
        // The first 4 bytes carry the direction tag (1 initiator, 2 responder). Both sides share
        // one key, so without this both directions would emit the same nonces.
        BinaryPrimitives.WriteUInt32BigEndian(nonce, _directionTag);
        // The counter starts at 1 and is incremented atomically, so concurrent Seal calls never
        // reuse a nonce within one instance. A new instance with the same key and direction starts
        // again at 1.
        BinaryPrimitives.WriteInt64BigEndian(nonce[4..], Interlocked.Increment(ref _counter));

        using var gcm = new AesGcm(_key, TagSize);
        gcm.Encrypt(nonce,
            plaintext,
            frame.AsSpan(NonceSize, plaintext.Length),
            frame.AsSpan(NonceSize + plaintext.Length, TagSize));
        return frame;
    }

    /// <summary>Bozuk veya eski anahtarla gelmiş çerçevede null döner.</summary>
    public byte[] Open(byte[] frame)
    {
        // A frame shorter than nonce plus tag cannot be valid; it returns null instead of
        // throwing.
        if (frame.Length < Overhead)
            return null;

        var plaintext = new byte[frame.Length - Overhead];
        try
        {
            using var gcm = new AesGcm(_key, TagSize);
            gcm.Decrypt(frame.AsSpan(0, NonceSize),
                frame.AsSpan(NonceSize, plaintext.Length),
                frame.AsSpan(NonceSize + plaintext.Length, TagSize),
                plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            // Tag mismatch, whether from a wrong key, tampering or the wrong salt, is reported as
            // null, the same as a short frame.
            return null;
        }
    }
}
