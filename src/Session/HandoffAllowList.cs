namespace RemoteDesktop.Core.Session;

/// <summary>
/// Which peer device ids may claim a handoff, and for how long.
///
/// The time base is the host's recorded unlock: all listed ids expire
/// together once <see cref="Ttl"/> has passed since that stamp. Locking
/// clears the stamp.
/// </summary>
public sealed class HandoffAllowList
{
    private readonly object _gate = new();
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    // null = no unlock recorded. The stamp says WHEN the unlock was first
    // recorded.
    private DateTime? _unlockedAt;

    /// <summary>
    /// How long after the recorded unlock a successor's id stays claimable.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    public void Add(string deviceId, DateTime now)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return;
        }

        lock (_gate)
        {
            // If the stamp has expired, the sweep clears the list first. An id added while no
            // unlock is recorded stays until a later unlock's TTL runs out.
            Sweep(now);
            _ids.Add(deviceId);
        }
    }

    public bool Contains(string deviceId, DateTime now)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        lock (_gate)
        {
            Sweep(now);
            return _ids.Contains(deviceId);
        }
    }

    /// <summary>
    /// Admits a busy-path peer only if its id is on the list. `rateGate` is
    /// invoked only when the membership test passes, so a non-candidate
    /// costs no rate slot.
    /// </summary>
    public bool TryAdmitBusy(string deviceId, DateTime now, Func<bool> rateGate) =>
        Contains(deviceId, now) && rateGate();

    /// <summary>
    /// Records the unlock time from the host's own clock; only the first
    /// unlock since the stamp was cleared counts.
    /// </summary>
    public void OnUnlocked(DateTime now)
    {
        lock (_gate)
        {
            // Only the first stamp is kept, so unlocking again never extends the TTL.
            _unlockedAt ??= now;
        }
    }

    /// <summary>
    /// Entering the lock screen expires claims past their TTL and clears the
    /// unlock stamp.
    /// </summary>
    public void OnLocked(DateTime now)
    {
        lock (_gate)
        {
            Sweep(now);
            // Ids still inside their TTL are kept but lose their stamp. They then stay listed
            // until the next unlock's TTL expires.
            _unlockedAt = null;
        }
    }

    private void Sweep(DateTime now)
    {
        // The comparison is strict: after an unlock at 0 s, ids are still listed at exactly 30 s.
        // With no stamp, nothing is ever swept.
        if (_unlockedAt is DateTime unlockedAt && now - unlockedAt > Ttl)
        {
            _ids.Clear();
            _unlockedAt = null;
        }
    }
}
