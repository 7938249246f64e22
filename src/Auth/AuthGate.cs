/*
 * Guards a challenge–response login. Begin issues a fresh challenge from the stored salt and
 * iteration count, and Submit consumes it, checking the proof first against the session key and
 * then against PersistentKey. A match returns the credential kind and a transport key derived from
 * the matching key and the challenge nonce. Misses are counted toward a timed lockout. All mutable
 * state is guarded by one lock, and Begin must precede each Submit.
 */
using System.Security.Cryptography;

namespace RemoteDesktop.Core.Auth;

public class AuthGate
{
    private readonly byte[] _storedKey;
    private readonly byte[] _salt;
    private readonly int _iterations;
    private readonly int _maxAttempts;
    private readonly TimeSpan _lockDuration;
    private readonly Func<DateTime> _now;

    private readonly object _lock = new();
    private AuthChallenge? _pendingChallenge;
    private int _failedAttempts;
    private DateTime? _lockedUntil;

    /// <summary>Ключ постоянного пароля: проверяется, если proof не совпал с ключом сеанса.</summary>
    public byte[]? PersistentKey { get; set; }

    public AuthGate(byte[] storedKey, byte[] salt,
        int iterations = PasswordVerifier.DefaultIterations,
        int maxAttempts = 5,
        TimeSpan? lockDuration = null,
        Func<DateTime>? now = null)
    {
        _storedKey = storedKey;
        _salt = salt;
        _iterations = iterations;
        _maxAttempts = maxAttempts;
        _lockDuration = lockDuration ?? TimeSpan.FromSeconds(30);
        // Lockout timing reads the clock only through _now, so a supplied function replaces
        // DateTime.UtcNow.
        _now = now ?? (() => DateTime.UtcNow);
    }

    public bool IsLocked
    {
        get { lock (_lock) return IsLockedCore(); }
    }

    public AuthChallenge Begin()
    {
        lock (_lock)
        {
            _pendingChallenge = PasswordVerifier.CreateChallenge(_salt, _iterations);
            return _pendingChallenge;
        }
    }

    public AuthResult Submit(AuthResponse response) => Submit(response, out _, out _);

    public AuthResult Submit(AuthResponse response, out AuthCredential credential)
        => Submit(response, out credential, out _);

    public AuthResult Submit(AuthResponse response, out AuthCredential credential, out byte[]? transportKey)
    {
        lock (_lock)
        {
            credential = AuthCredential.None;
            transportKey = null;
            // While locked, the pending challenge stays in place and no failed attempt is counted.
            if (IsLockedCore()) return AuthResult.TooManyAttempts;
            var challenge = _pendingChallenge;
            // The challenge is cleared before verification, so each challenge allows one Submit. A
            // repeat Submit without Begin returns WrongPassword.
            _pendingChallenge = null;
            if (challenge == null) return AuthResult.WrongPassword;
            byte[]? key = null;
            if (PasswordVerifier.Verify(_storedKey, challenge, response)) { credential = AuthCredential.Session; key = _storedKey; }
            else
            {
                var persistentKey = PersistentKey;
                if (persistentKey != null && PasswordVerifier.Verify(persistentKey, challenge, response))
                { credential = AuthCredential.Persistent; key = persistentKey; }
            }
            if (credential != AuthCredential.None)
            {
                // Ключ транспорта — из того ключа, по которому прошёл proof.
                transportKey = PasswordVerifier.DeriveTransportKey(key!, challenge.Nonce);
                _failedAttempts = 0;
                _lockedUntil = null;
                return AuthResult.Ok;
            }
            _failedAttempts++;
            // With the default of 5, the fifth consecutive failure sets the lock deadline and
            // returns TooManyAttempts instead of WrongPassword.
            if (_failedAttempts >= _maxAttempts)
            {
                _lockedUntil = _now() + _lockDuration;
                return AuthResult.TooManyAttempts;
            }
            return AuthResult.WrongPassword;
        }
    }

    /// <summary>
    /// Expiry is lazy. Once _now() reaches the deadline, the first check clears both the lock and
    /// the failure count, restoring the full number of attempts.
    /// </summary>
    private bool IsLockedCore()
    {
        if (_lockedUntil is not { } until) return false;
        if (_now() < until) return true;
        _lockedUntil = null;
        _failedAttempts = 0;
        return false;
    }
}
