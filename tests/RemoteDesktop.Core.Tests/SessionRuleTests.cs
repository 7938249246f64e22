/*
 * Exercises the reconnect, restart, privacy-screen and handoff rules against fixed instants built
 * from T0, so no test depends on the clock. A ReconnectCall is driven by alternating calls:
 * BeginTurn counts an attempt in a shared (count, first) window, and EndTurn turns the host's
 * reply into the next step and delay. RestartPolicy, RestartCoordinator and RestartWatch gate and
 * then follow a remote restart. PrivacyOwnership gives the privacy screen to one session under a
 * lease, and HandoffAllowList admits listed peers while busy.
 */
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Tests;

public class SessionRuleTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Reconnect_call_retries_drops_then_gives_up()
    {
        var call = new ReconnectCall();
        (int Count, DateTime First) attempts = (0, T0);

        // Each ignored reply costs one attempt from the window and schedules a retry after
        // RetryDelay. After MaxAttempts turns, the next BeginTurn gives up.
        for (var i = 0; i < ReconnectPolicy.MaxAttempts; i++)
        {
            Assert.Equal(ReconnectStep.Attempt, call.BeginTurn(ref attempts, T0));
            Assert.Equal((ReconnectStep.Attempt, ReconnectPolicy.RetryDelay), call.EndTurn(HostReply.Ignored));
        }
        Assert.Equal(ReconnectStep.GiveUpExhausted, call.BeginTurn(ref attempts, T0));
        Assert.Equal(ReconnectPolicy.MaxAttempts, attempts.Count);
        // A new call waits FirstHostResponseWait, as the next test shows. After these turns the
        // limit has become HostResponseWait.
        Assert.Equal(ReconnectPolicy.HostResponseWait, call.WaitLimit);
    }

    [Fact]
    public void Busy_replies_have_their_own_budget_and_then_start_a_new_call()
    {
        var call = new ReconnectCall();
        (int Count, DateTime First) attempts = (0, T0);
        Assert.Equal(ReconnectPolicy.FirstHostResponseWait, call.WaitLimit);
        call.BeginTurn(ref attempts, T0);

        // Busy replies don't use up the attempt window. The count stays at 1 after MaxBusyRetries
        // busy turns, and each turn retries after BusyRetryDelay.
        for (var i = 0; i < ReconnectPolicy.MaxBusyRetries; i++)
        {
            Assert.Equal((ReconnectStep.Attempt, ReconnectPolicy.BusyRetryDelay), call.EndTurn(HostReply.Busy));
            Assert.Equal(ReconnectStep.Attempt, call.BeginTurn(ref attempts, T0));
        }
        Assert.Equal(1, attempts.Count);

        // One more busy reply past that budget makes AfterWaitTurn start a new ReconnectCall with
        // no backoff. A Responded reply on the new call ends it with Done.
        var (next, backoff) = RestartPolicy.AfterWaitTurn(call, HostReply.Busy);
        Assert.NotSame(call, next);
        Assert.Null(backoff);
        Assert.Equal((ReconnectStep.Done, TimeSpan.Zero), next.EndTurn(HostReply.Responded));
    }

    [Fact]
    public void Attempt_window_starts_over_after_two_minutes()
    {
        // At one minute after the first attempt the window is kept unchanged. At 2 min 1 s it
        // starts over, with this attempt counted as 1 and its time as the new start.
        Assert.Equal((false, 5, T0), ReconnectPolicy.NextAttempt(5, T0, T0.AddMinutes(1)));
        var later = T0.AddMinutes(2).AddSeconds(1);
        Assert.Equal((true, 1, later), ReconnectPolicy.NextAttempt(5, T0, later));
        Assert.True(ReconnectPolicy.HostIgnoredUs(false, false, TimeSpan.FromSeconds(20)));
        Assert.False(ReconnectPolicy.HostIgnoredUs(true, true, TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// Machine builds a gate input that CanOffer accepts. The tests change one field at a time with
    /// `with` to see which field closes the gate.
    /// </summary>
    private static RestartGateInput Machine(AuthCredential credential = AuthCredential.Persistent) =>
        new(true, true, false, credential, true, true, true, true, true, true, false, false, false);

    [Fact]
    public void Restart_is_offered_only_to_a_persistent_credential_and_denied_in_order()
    {
        Assert.True(RestartPolicy.CanOffer(Machine()));
        Assert.False(RestartPolicy.CanOffer(Machine(AuthCredential.Session)));
        // A packaged install is never offered a restart. The agent case is offered with the
        // service stopped and a countdown UI available.
        Assert.False(RestartPolicy.CanOffer(Machine() with { Packaged = true }));
        Assert.True(RestartPolicy.CanOffer(Machine() with { IsAgent = true, ServiceRunning = false, CountdownUiAvailable = true }));

        Assert.Equal("not-allowed", RestartPolicy.DenyReason(Machine(AuthCredential.Session), true, false, "normal"));
        // An unsupported mode outranks the privacy flag, which outranks busy. "Normal" differs
        // from "normal" only in case and is unsupported. The busy reason goes away only when the
        // third argument is true.
        Assert.Equal("unsupported", RestartPolicy.DenyReason(Machine(), true, false, "Normal"));
        Assert.Equal("privacy", RestartPolicy.DenyReason(Machine(), true, false, "normal"));
        Assert.Equal("busy", RestartPolicy.DenyReason(Machine(), false, false, "normal"));
        Assert.Null(RestartPolicy.DenyReason(Machine(), false, true, "normal"));
    }

    [Fact]
    public void Restart_coordinator_allows_one_restart_per_interval()
    {
        // A second TryBegin while a restart is active fails with "busy". After Cancel the gate
        // stays shut until 60 s after the begin at T0, and then a new restart may start.
        var coordinator = new RestartCoordinator();
        Assert.True(coordinator.TryBegin(T0, out _));
        Assert.False(coordinator.TryBegin(T0, out var reason));
        Assert.Equal("busy", reason);

        coordinator.Cancel("user");
        Assert.False(coordinator.GateOpen(T0.AddSeconds(59)));
        Assert.True(coordinator.GateOpen(T0.AddSeconds(60)));
        Assert.True(coordinator.TryBegin(T0.AddSeconds(60), out _));
    }

    [Fact]
    public void Restart_watch_waits_for_the_machine_to_come_back()
    {
        // The watch keeps waiting until the flag is true again after having been false. A watch
        // that only ever sees true tries to connect once ShutdownGrace has passed.
        var watch = new RestartWatch(T0);
        Assert.Equal(RestartWaitStep.Wait, watch.Next(true, T0.AddSeconds(10)));
        Assert.Equal(RestartWaitStep.Wait, watch.Next(false, T0.AddSeconds(20)));
        Assert.Equal(RestartWaitStep.TryConnect, watch.Next(true, T0.AddSeconds(30)));

        var quiet = new RestartWatch(T0);
        Assert.Equal(RestartWaitStep.TryConnect, quiet.Next(true, T0 + RestartPolicy.ShutdownGrace));
        // The watch is armed through WatchWindow inclusive and expires one tick later.
        Assert.True(quiet.IsArmed(T0 + RestartPolicy.WatchWindow));
        Assert.Equal(RestartWaitStep.Expired, quiet.Next(true, T0 + RestartPolicy.WatchWindow + TimeSpan.FromTicks(1)));
        // Disarm overrides the earlier Renew and expires the watch at once.
        quiet.Renew(T0.AddMinutes(10));
        quiet.Disarm();
        Assert.Equal(RestartWaitStep.Expired, quiet.Next(true, T0.AddMinutes(10)));
    }

    [Fact]
    public void Privacy_screen_has_one_owner_with_a_lease()
    {
        // Only the owner can release the screen. A renewal by b at 9 s does not stop the lease
        // from expiring at 11 s, while the owner's renewal at 9 s keeps it alive at 19 s.
        var ownership = new PrivacyOwnership();
        Assert.Equal(PrivacyReason.Enabled, ownership.TryAcquire("a", T0));
        Assert.Equal(PrivacyReason.OwnedByOther, ownership.TryAcquire("b", T0));
        Assert.False(ownership.Release("b"));

        ownership.Renew("b", T0.AddSeconds(9));
        Assert.True(ownership.IsExpired(T0.AddSeconds(11)));
        ownership.Renew("a", T0.AddSeconds(9));
        Assert.False(ownership.IsExpired(T0.AddSeconds(19)));

        Assert.True(ownership.Release("a"));
        // BanSession stops b from acquiring the screen until Forget clears the ban.
        ownership.BanSession("b");
        Assert.Equal(PrivacyReason.NotAllowed, ownership.TryAcquire("b", T0));
        ownership.Forget("b");
        Assert.Equal(PrivacyReason.Enabled, ownership.TryAcquire("b", T0));
    }

    [Fact]
    public void Handoff_ids_expire_together_after_the_first_unlock()
    {
        // The unlocks start the expiry of the listed ids. peer is admitted at 30 s and no longer
        // listed at 31 s. A stranger is refused without the gate callback ever being called. An id
        // added later and followed by a lock is still listed an hour on.
        var list = new HandoffAllowList();
        list.Add("peer", T0);
        list.OnUnlocked(T0);
        list.OnUnlocked(T0.AddSeconds(20));
        var gateCalls = 0;
        Assert.False(list.TryAdmitBusy("stranger", T0, () => { gateCalls++; return true; }));
        Assert.Equal(0, gateCalls);
        Assert.True(list.TryAdmitBusy("peer", T0.AddSeconds(30), () => true));
        Assert.False(list.Contains("peer", T0.AddSeconds(31)));

        list.Add("kept", T0.AddSeconds(40));
        list.OnLocked(T0.AddSeconds(41));
        Assert.True(list.Contains("kept", T0.AddHours(1)));
    }
}
