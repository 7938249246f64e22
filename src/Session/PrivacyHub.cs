using System.Threading;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Host-side privacy-screen orchestration.
///
/// There is one screen per host and one owning session at a time. Only the
/// owner can turn it off; a stale or duplicate off from another session is
/// ignored. A locally denied or escaped approval bans the requesting session
/// and forces local approval for every later request. Every state change is
/// broadcast to all attached sessions.
/// </summary>
public sealed class PrivacyHub : IDisposable
{
    private readonly IPrivacyScreen _screen;
    private readonly Func<DateTime> _clock;
    private readonly object _lock = new();
    private readonly List<HostSession> _sessions = new();
    private readonly PrivacyOwnership _ownership = new();
    private readonly Timer? _leaseTimer;
    private bool _disposed;

    /// Set once a local approval was denied or escaped; every later request
    /// then needs local approval.
    private volatile bool _approvalForced;

    public bool ApprovalForced => _approvalForced;

    public PrivacyOwnership Ownership => _ownership;

    /// <summary>
    /// The clock can be injected. With startLeaseTimer false, no timer runs and the caller must
    /// drive Tick itself. The timer first fires after 1000 ms and then every 1000 ms, so an expired
    /// 10 s lease is turned off at most about a second late.
    /// </summary>
    public PrivacyHub(IPrivacyScreen screen, Func<DateTime>? clock = null, bool startLeaseTimer = true)
    {
        _screen = screen;
        _clock = clock ?? (() => DateTime.UtcNow);
        // This handler covers the screen ending on its own side. It is removed again in Dispose.
        _screen.Ended += OnScreenEnded;
        if (startLeaseTimer)
        {
            _leaseTimer = new Timer(_ => Tick(), null, 1000, 1000);
        }
    }

    /// Asked every time rather than cached; a failing screen counts as
    /// unavailable.
    public bool IsAvailable
    {
        get { try { return _screen.IsAvailable; } catch { return false; } }
    }

    /// Whether the screen currently wants captured frames for its self-check.
    public bool SelfCheckWanted
    {
        get { try { return _screen.WantsFrame; } catch { return false; } }
    }

    internal void Attach(HostSession s)
    {
        lock (_lock)
        {
            if (!_sessions.Contains(s))
            {
                _sessions.Add(s);
            }
        }
    }

    internal void Detach(HostSession s)
    {
        lock (_lock)
        {
            _sessions.Remove(s);
        }
    }

    // ---------------------------------------------------- inbound requests

    /// A viewer's request to turn the screen on or off.
    internal async Task HandleSetAsync(
        HostSession requester, bool on, bool needsLocalApproval, string? peerDisplayId)
    {
        var id = requester.SessionKey;

        // The off path does not check IsAvailable, so an owner can always give the screen up.
        if (!on)
        {
            // Duplicate or stale off from a non-owner is ignored.
            if (!string.Equals(_ownership.Owner, id, StringComparison.Ordinal))
            {
                return;
            }

            TurnOff(id, PrivacyReason.TurnedOff);
            return;
        }

        if (!IsAvailable)
        {
            requester.SendPrivacyState(false, PrivacyReason.Unsupported);
            return;
        }

        // Re-request by the current owner: confirm only if the screen is up.
        if (string.Equals(_ownership.Owner, id, StringComparison.Ordinal))
        {
            // This is false while the owner's first request is still waiting on the screen. A
            // re-request then sends nothing, and the pending request answers for itself.
            bool already;
            lock (_lock)
            {
                already = _ownerActive;
            }

            if (already)
            {
                requester.SendPrivacyState(true, PrivacyReason.Enabled);
            }

            return;
        }

        // Once forced, local approval overrides whatever the viewer asked for.
        if (_approvalForced)
        {
            needsLocalApproval = true;
        }

        // Ownership is taken before the await. A second session asking during a local approval
        // gets OwnedByOther, not a second screen request.
        var taken = _ownership.TryAcquire(id, _clock());
        if (taken != PrivacyReason.Enabled)
        {
            requester.SendPrivacyState(false, taken);
            return;
        }

        // Tell the requester we are waiting on local approval before
        // awaiting the screen.
        if (needsLocalApproval)
        {
            // Only the requester is told. The other sessions hear nothing until the outcome is
            // broadcast.
            requester.SendPrivacyState(false, PrivacyReason.AwaitingLocalApproval);
        }

        PrivacyReason granted;
        try
        {
            granted = await _screen.RequestAsync(id, needsLocalApproval, peerDisplayId)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A throwing screen is treated as a refusal and goes down the release path below.
            granted = PrivacyReason.Unsupported;
        }

        // The requester may have lost ownership while we were waiting.
        if (!string.Equals(_ownership.Owner, id, StringComparison.Ordinal))
        {
            try { _screen.Release(id, PrivacyReason.SessionEnded); }
            catch (Exception) { }
            return;
        }

        if (granted == PrivacyReason.Enabled)
        {
            bool stillOwner;
            lock (_lock)
            {
                // Checked again under the lock that TurnOff releases ownership under: after an
                // expiry since the check above, the flag stays clear and TurnOff tells everyone.
                stillOwner = string.Equals(_ownership.Owner, id, StringComparison.Ordinal);
                if (stillOwner)
                {
                    _ownerActive = true;
                }
            }

            if (stillOwner)
            {
                Broadcast(true, PrivacyReason.Enabled);
            }

            return;
        }

        // A local denial or escape bans this session and forces local
        // approval from now on; any other refusal only releases ownership.
        if (granted == PrivacyReason.LocalDenied || granted == PrivacyReason.LocalEscape)
        {
            _ownership.BanSession(id);
            _approvalForced = true;
        }

        // Only the requester hears the refusal, because no other session was ever told the screen
        // was on.
        _ownership.Release(id);
        try { _screen.Release(id, granted); }
        catch (Exception) { }
        requester.SendPrivacyState(false, granted);
    }

    internal void Renew(string sessionKey)
    {
        _ownership.Renew(sessionKey, _clock());
        _screen.Renew(sessionKey);
    }

    /// <summary>
    /// The session is detached first, so TurnOff's broadcast skips it. Forget runs last and drops
    /// any ban the session picked up.
    /// </summary>
    internal void SessionEnded(HostSession s)
    {
        Detach(s);
        var id = s.SessionKey;
        if (string.Equals(_ownership.Owner, id, StringComparison.Ordinal))
        {
            TurnOff(id, PrivacyReason.SessionEnded);
        }

        _ownership.Forget(id);
    }

    // ------------------------------------------------------ local triggers

    /// Called when the console is locked: the screen is turned off for its
    /// owner.
    public void OnScreenLocked()
    {
        var owner = _ownership.Owner;
        if (owner is null)
        {
            return;
        }

        TurnOff(owner, PrivacyReason.ScreenLocked);
    }

    /// <summary>
    /// Public so tests built without the timer can drive expiry. Timer disposal does not wait for a
    /// running callback, so this checks _disposed.
    /// </summary>
    public void Tick()
    {
        if (_disposed)
        {
            return;
        }

        var owner = _ownership.Owner;
        // IsExpired needs more than 10 s since the last renew. With a renew at 0 s, the tick at 11
        // s turns the screen off.
        if (owner is not null && _ownership.IsExpired(_clock()))
        {
            TurnOff(owner, PrivacyReason.LeaseExpired);
        }
    }

    /// <summary>
    /// A recheck is only asked for while some session owns the screen.
    /// </summary>
    public void NotifyCaptureChanged()
    {
        if (_ownership.Owner is null)
        {
            return;
        }

        try { _screen.RequestRecheck(); }
        catch (Exception) { }
    }

    internal SelfCheckResult CheckFrame(int monitorIndex, bool isFullFrame, int width, int height, byte[] bgra)
    {
        try
        {
            // The stride is width * 4 because BGRA packs 4 bytes per pixel with no row padding.
            // For example, width 1920 gives 7680 bytes per row.
            return _screen.CheckFrame(monitorIndex, isFullFrame, width, height, bgra, width * 4);
        }
        catch (Exception)
        {
            // Failing open keeps a broken probe from blanking a working
            // screen.
            return SelfCheckResult.Unknown;
        }
    }

    // ---------------------------------------------------------- internals

    private void TurnOff(string ownerId, PrivacyReason reason)
    {
        // Screen errors are swallowed, so ownership is always cleared and every session is always
        // told.
        try { _screen.Release(ownerId, reason); }
        catch (Exception) { }

        lock (_lock)
        {
            _ownership.Release(ownerId);
            _ownerActive = false;
        }

        // This bans for the same reasons and in the same way as HandleSetAsync and OnScreenEnded.
        if (reason == PrivacyReason.LocalEscape || reason == PrivacyReason.LocalDenied)
        {
            _ownership.BanSession(ownerId);
            _approvalForced = true;
        }

        Broadcast(false, reason);
    }

    /// <summary>
    /// Raised by the screen itself, so Release is not called back on it. With no owner there is
    /// nothing to report.
    /// </summary>
    private void OnScreenEnded(PrivacyReason reason)
    {
        var owner = _ownership.Owner;
        if (owner is null)
        {
            return;
        }

        if (reason == PrivacyReason.LocalEscape || reason == PrivacyReason.LocalDenied)
        {
            _ownership.BanSession(owner);
            _approvalForced = true;
        }

        lock (_lock)
        {
            _ownership.Release(owner);
            _ownerActive = false;
        }

        Broadcast(false, reason);
    }

    private bool _ownerActive;

    /// <summary>
    /// The list is copied under the lock and the sends happen outside it. A slow send then never
    /// holds the lock, and an Attach or Detach during the sends cannot change the list being
    /// enumerated.
    /// </summary>
    private void Broadcast(bool on, PrivacyReason reason)
    {
        List<HostSession> targets;
        lock (_lock)
        {
            targets = _sessions.ToList();
        }

        foreach (var s in targets)
        {
            try
            {
                s.SendPrivacyState(on, reason);
            }
            catch (Exception)
            {
                // One broken peer never holds up the others.
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        try { _leaseTimer?.Dispose(); }
        catch (Exception) { }
        try { _screen.Ended -= OnScreenEnded; }
        catch (Exception) { }
    }
}
