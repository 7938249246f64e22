using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Counts the distinct wrong passwords tried against a target within a
/// sliding window. A resend of the same password counts once: an honest
/// client retransmits its single proof attempt until it is answered. A
/// correct proof clears the target's counter. The window stores only
/// fingerprints (SHA256 of a per-process random pepper + password), never
/// the password itself.
/// </summary>
public sealed class PasswordAttemptLimiter
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public const int MaxDistinctPasswords = 3;

    /// <summary>
    /// The pepper is per instance, so fingerprints cannot be compared across instances or restarts.
    /// </summary>
    private readonly byte[] _pepper = RandomNumberGenerator.GetBytes(16);
    private readonly Dictionary<string, List<(string Fingerprint, DateTime At)>> _byTarget =
        new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <returns>true = a proof with this password may be attempted on the
    /// handshake; false = limit reached.</returns>
    public bool TryBegin(string target, string password, DateTime now)
    {
        // Hashed before taking the lock. A null password throws here.
        var fingerprint = Convert.ToBase64String(SHA256.HashData(_pepper.Concat(Encoding.UTF8.GetBytes(password)).ToArray()));
        lock (_lock)
        {
            if (!_byTarget.TryGetValue(target, out var window))
                _byTarget[target] = window = new();
            // An entry exactly 10 minutes old is kept. Only older ones are dropped.
            window.RemoveAll(e => now - e.At > Window);
            // A resend of the SAME password is one attempt, not two.
            if (window.Any(e => e.Fingerprint == fingerprint))
                return true;
            // With 3 distinct passwords in the window, a fourth is refused and not recorded until
            // the oldest one ages out.
            if (window.Count >= MaxDistinctPasswords)
                return false;
            window.Add((fingerprint, now));
            return true;
        }
    }

    /// <summary>A correct proof was seen: clears the target's counter.</summary>
    public void ProofSeen(string target)
    {
        lock (_lock)
        {
            _byTarget.Remove(target);
        }
    }
}
