namespace RemoteDesktop.Core.Session;

/// <summary>
/// Which session controls the one host-wide privacy-screen instance.
///
/// The screen belongs to the monitor, not the peer, so two peers cannot both
/// hold it: a second session asks for ownership, it does not join a shared
/// instance. This class is the single place that enforces "one owner at a
/// time".
///
/// THREAD SAFETY. Every member takes the same lock, as they are reached from
/// more than one thread.
/// </summary>
public sealed class PrivacyOwnership
{
    /// Lease timeout: a viewer that stops renewing has left, and the screen
    /// must not stay up when it is gone.
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(10);

    private readonly object _lock = new();
    private string? _owner;
    private DateTime _lastRenew;

    /// Sessions whose own attempt ended in a local denial or escape. They do
    /// not get to turn the screen straight back on.
    private readonly HashSet<string> _banned = new(StringComparer.Ordinal);

    public string? Owner
    {
        get { lock (_lock) { return _owner; } }
    }

    /// <summary>
    /// Take ownership if the session is not banned and nobody else holds it.
    /// Returns <see cref="PrivacyReason.Enabled"/> when granted.
    /// </summary>
    public PrivacyReason TryAcquire(string sessionId, DateTime now)
    {
        lock (_lock)
        {
            if (_banned.Contains(sessionId))
            {
                return PrivacyReason.NotAllowed;
            }

            // The same session acquiring again succeeds and restarts its lease.
            if (_owner is not null && !string.Equals(_owner, sessionId, StringComparison.Ordinal))
            {
                return PrivacyReason.OwnedByOther;
            }

            _owner = sessionId;
            // The lease counts from the acquire until the first Renew.
            _lastRenew = now;
            return PrivacyReason.Enabled;
        }
    }

    /// <summary>
    /// A session may only release its own ownership; a stale off from
    /// another session must not yank the owner's screen. Returns whether
    /// ownership actually moved.
    /// </summary>
    public bool Release(string sessionId)
    {
        lock (_lock)
        {
            if (!string.Equals(_owner, sessionId, StringComparison.Ordinal))
            {
                return false;
            }

            _owner = null;
            return true;
        }
    }

    /// <summary>
    /// A renew from a non-owner is ignored, so a stale viewer cannot keep another session's lease
    /// alive.
    /// </summary>
    public void Renew(string sessionId, DateTime now)
    {
        lock (_lock)
        {
            if (string.Equals(_owner, sessionId, StringComparison.Ordinal))
            {
                _lastRenew = now;
            }
        }
    }

    public bool IsExpired(DateTime now)
    {
        lock (_lock)
        {
            // The comparison is strict: exactly 10 s after a renew the lease still holds. With no
            // owner, this is never expired.
            return _owner is not null && now - _lastRenew > Lease;
        }
    }

    /// <summary>
    /// Refuse any further acquire from this session.
    /// </summary>
    public void BanSession(string sessionId)
    {
        lock (_lock)
        {
            // A ban survives Release and lease expiry. Only Forget removes it.
            _banned.Add(sessionId);
        }
    }

    public bool IsBanned(string sessionId) { lock (_lock) { return _banned.Contains(sessionId); } }

    /// <summary>A session ending clears its own ban.</summary>
    public void Forget(string sessionId)
    {
        lock (_lock)
        {
            _banned.Remove(sessionId);
        }
    }
}
