using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Tek kullanımlık, insan-yazımlı oturum şifresi. Belirsiz karakterler
/// (0/O/1/l/I) çıkarıldı — telâffuz ve okuma hatasını azaltır.
/// </summary>
public static class SessionPassword
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
    public const int DefaultLength = 8;

    /// <summary>
    /// Throws for zero or negative lengths rather than returning an empty password.
    /// </summary>
    public static string Generate(int length = DefaultLength)
    {
        if (length <= 0)
            throw new ArgumentOutOfRangeException(nameof(length), length, "Şifre uzunluğu pozitif olmalı.");

        char[] chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }
}
