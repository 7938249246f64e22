/*
 * Implements password challenge-response. The verifier issues a random 32-byte nonce with a salt
 * and iteration count. The client derives a 32-byte PBKDF2-SHA256 key from its UTF-8 password and
 * returns an HMAC-SHA256 of the nonce. The verifier recomputes that HMAC from its stored key and
 * compares the two in constant time. The stored key must come from DeriveKey with the same salt
 * and iteration count that the challenge carries, or Verify returns false.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Core.Auth;

public record AuthResponse(byte[] Hmac);

public enum AuthResult { Ok, WrongPassword, Rejected, TooManyAttempts }

public static class PasswordVerifier
{
    public const int DefaultIterations = 100_000;
    private const int KeySize = 32;
    private const int NonceSize = 32;
    private const int SaltSize = 16;

    public static byte[] CreateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            KeySize);

    public static AuthChallenge CreateChallenge(byte[] salt, int iterations = DefaultIterations) =>
        new(RandomNumberGenerator.GetBytes(NonceSize), salt, iterations);

    public static AuthResponse CreateResponse(string password, AuthChallenge challenge)
    {
        byte[] key = DeriveKey(password, challenge.Salt, challenge.Iterations);
        return new AuthResponse(HMACSHA256.HashData(key, challenge.Nonce));
    }

    public static bool Verify(byte[] storedKey, AuthChallenge challenge, AuthResponse response)
    {
        byte[] expected = HMACSHA256.HashData(storedKey, challenge.Nonce);
        // FixedTimeEquals also returns false when lengths differ, so a truncated or oversized Hmac
        // is rejected.
        return CryptographicOperations.FixedTimeEquals(expected, response.Hmac);
    }

    // Kimlik doğrulama anahtarından oturum nonce'u ile taşıma anahtarı türetir.
    public static byte[] DeriveTransportKey(byte[] authKey, byte[] nonce) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, authKey, KeySize, nonce,
            Encoding.ASCII.GetBytes("uzaera-transport-v1"));
}
