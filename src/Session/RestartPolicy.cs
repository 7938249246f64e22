using System;
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Pure eligibility rules and timings for a host-initiated restart.
/// </summary>
public static class RestartPolicy
{
    public const int CountdownSeconds = 10;

    /// <summary>Minimum time between two accepted restart requests.</summary>
    public static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(60);

    /// <summary>How long a restart watch stays armed after the last renewal.</summary>
    public static readonly TimeSpan WatchWindow = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan PresencePollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Time after arming after which an online machine is treated as
    /// restarted even if it was never seen offline.
    /// </summary>
    public static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Only the exact lowercase "normal" is supported; null, empty or any other casing is refused.
    /// </summary>
    public static bool IsSupportedMode(string? mode) =>
        string.Equals(mode, "normal", StringComparison.Ordinal);

    public static bool CanOffer(in RestartGateInput i)
    {
        // These checks apply to both the Agent and the machine portion before they split.
        if (!i.V2 || !i.Authenticated || i.Stopping || i.Credential != AuthCredential.Persistent
            || !i.ControlAllowed || !i.FeatureAllowed)
            return false;

        // The Agent portion only needs to be able to draw the countdown;
        // the machine portion needs the service and the shutdown rights.
        if (i.IsAgent)
            return i.CountdownUiAvailable;

        return i.ServiceRunning && i.MachineFlagUpToDate && i.ServiceExeOk && i.ShutdownPrivilege && !i.Packaged;
    }

    /// <summary>
    /// Ends a reconnect turn. A busy give-up starts a fresh call with no
    /// backoff; every other step keeps the call and its delay.
    /// </summary>
    public static (ReconnectCall Call, TimeSpan? Backoff) AfterWaitTurn(ReconnectCall call, HostReply reply)
    {
        var (step, delay) = call.EndTurn(reply);
        if (step == ReconnectStep.GiveUpBusy)
            return (new ReconnectCall(), null);
        return (call, delay);
    }

    /// <summary>The reason a restart request is refused, or null if it may proceed.</summary>
    public static string? DenyReason(in RestartGateInput input, bool privacyOn, bool gateOpen, string? mode)
    {
        // The order decides which reason the caller sees. A session that may not restart at all
        // reports "not-allowed" even while privacy is on or the gate is closed, and privacy wins
        // over "busy".
        if (!CanOffer(in input))
            return "not-allowed";
        if (!IsSupportedMode(mode))
            return "unsupported";
        if (privacyOn)
            return "privacy";
        if (!gateOpen)
            return "busy";
        return null;
    }
}
