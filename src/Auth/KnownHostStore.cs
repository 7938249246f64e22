using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// TOFU pins for peers already proven against — only after the password
/// proof, never on an unproven handshake. Over the 500-entry limit the
/// entry with the oldest <see cref="KnownHost.LastSeen"/> is evicted:
/// the device the admin uses keeps proving itself and its pin survives,
/// a host once reached by accident is pushed out. A changed key does not
/// overwrite the pin — it is replaced only through an explicit
/// <see cref="Trust"/>. An unreadable record degrades the store to
/// "unavailable"; every access retries the read.
/// </summary>
public sealed class KnownHostStore
{
    public const int MaxEntries = 500;

    private readonly IKnownHostPersistence _persistence;
    private readonly object _lock = new();

    private Dictionary<string, KnownHost> _entries;
    private bool _unavailable;

    public KnownHostStore(IKnownHostPersistence persistence)
    {
        _persistence = persistence;
        // Device ids match exactly, with no case or culture folding.
        _entries = new Dictionary<string, KnownHost>(StringComparer.Ordinal);
        // A failed first read does not throw. The store starts unavailable and retries on the next
        // access.
        Reload();
    }

    public bool IsAvailable
    {
        get { lock (_lock) { RefreshIfUnavailable(); return !_unavailable; } }
    }

    private void RefreshIfUnavailable()
    {
        if (_unavailable)
            Reload();
    }

    /// <summary>
    /// Attempts to read the store and clears the degraded mode on success.
    /// </summary>
    private void Reload()
    {
        try
        {
            var loaded = _persistence.Load();
            // Checked after Load returns, so a failure reported without an exception also degrades
            // the store. The previous entries stay in memory.
            if (_persistence.LoadFailed)
            {
                _unavailable = true;
                return;
            }
            // A private copy keeps later edits out of the dictionary the persistence returned.
            _entries = new Dictionary<string, KnownHost>(loaded, StringComparer.Ordinal);
            _unavailable = false;
        }
        catch (Exception)
        {
            _unavailable = true;
        }
    }

    /// <summary>
    /// Pin check of a host key proven during this handshake. A closed store
    /// yields <see cref="PinCheck.StoreUnavailable"/>.
    /// </summary>
    public PinCheck Check(string targetDeviceId, byte[] hostKey)
    {
        lock (_lock)
        {
            RefreshIfUnavailable();
            if (_unavailable)
                return PinCheck.StoreUnavailable;
            // The pin lookup comes first, so an unpinned target with a null key yields NoPin, not
            // Missing.
            if (!_entries.TryGetValue(targetDeviceId, out var existing))
                return PinCheck.NoPin;
            if (hostKey is null)
                return PinCheck.Missing;
            return existing.HostKey.AsSpan().SequenceEqual(hostKey) ? PinCheck.Match : PinCheck.Changed;
        }
    }

    /// <summary>A copy of the pinned key; null when not pinned.</summary>
    public byte[] Pinned(string targetDeviceId)
    {
        lock (_lock)
        {
            RefreshIfUnavailable();
            return _entries.TryGetValue(targetDeviceId, out var existing) ? (byte[])existing.HostKey.Clone() : null;
        }
    }

    /// <summary>
    /// Creates or — when the key is unchanged — updates LastSeen. For an
    /// existing entry with a different key the argument is ignored: no
    /// silent overwrite.
    /// </summary>
    public void RecordAfterProof(string targetDeviceId, byte[] hostKey, DateTime now)
    {
        lock (_lock)
        {
            RefreshIfUnavailable();
            if (_unavailable) return;
            if (_entries.TryGetValue(targetDeviceId, out var existing))
            {
                // A changed key returns without touching LastSeen and without saving.
                if (!existing.HostKey.AsSpan().SequenceEqual(hostKey))
                    return;
                _entries[targetDeviceId] = existing with { LastSeen = now };
            }
            else
            {
                // Cloned so a later change to the caller's array cannot alter the pin.
                _entries[targetDeviceId] = new KnownHost((byte[])hostKey.Clone(), now, now, false);
                // Reload never trims, so a loaded record over 500 entries is cut down at the next
                // insert.
                Evict();
            }
            Save();
        }
    }

    /// <summary>
    /// Explicit consent: the stored key is replaced by <paramref name="hostKey"/>,
    /// marked user-trusted, LastSeen = now.
    /// </summary>
    public void Trust(string targetDeviceId, byte[] hostKey, DateTime now)
    {
        lock (_lock)
        {
            RefreshIfUnavailable();
            if (_unavailable) return;
            // Replacing a key keeps the original FirstSeen. Only a target that has no pin yet gets
            // now.
            var firstSeen = _entries.TryGetValue(targetDeviceId, out var existing) ? existing.FirstSeen : now;
            _entries[targetDeviceId] = new KnownHost((byte[])hostKey.Clone(), firstSeen, now, true);
            Evict();
            Save();
        }
    }

    private void Evict()
    {
        while (_entries.Count > MaxEntries)
        {
            // Sorts the whole set on each pass. Each call adds at most one entry, so normally only
            // one pass runs.
            var oldest = _entries.OrderBy(e => e.Value.LastSeen).First();
            _entries.Remove(oldest.Key);
        }
    }

    private void Save()
    {
        try
        {
            // Passes a copy, so the persistence never holds the live dictionary.
            _persistence.Save(new Dictionary<string, KnownHost>(_entries, StringComparer.Ordinal));
        }
        catch (Exception)
        {
            // A failed write does not break the single operation: the
            // in-memory store holds the current state.
        }
    }
}
