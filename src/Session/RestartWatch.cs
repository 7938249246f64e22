using System;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Watches a machine after a restart request until it is safe to
/// reconnect. Time is passed in by the caller.
/// </summary>
public sealed class RestartWatch
{
    private DateTime _armedAt;
    private DateTime _deadline;
    private bool _sawOffline;
    private bool _disarmed;

    public RestartWatch(DateTime now)
    {
        Renew(now);
    }

    /// <summary>
    /// The deadline is inclusive, so the watch is still armed at exactly five minutes.
    /// </summary>
    public bool IsArmed(DateTime now) => !_disarmed && now <= _deadline;

    public void Renew(DateTime now)
    {
        // Renewing also forgets any offline sighting, so the shutdown grace starts over from this
        // moment.
        _armedAt = now;
        _deadline = now + RestartPolicy.WatchWindow;
        _disarmed = false;
        _sawOffline = false;
    }

    public void Disarm()
    {
        _disarmed = true;
    }

    public RestartWaitStep Next(bool online, DateTime now)
    {
        if (_disarmed || now > _deadline)
            return RestartWaitStep.Expired;

        if (!online)
        {
            _sawOffline = true;
            return RestartWaitStep.Wait;
        }

        // Online without ever having gone offline: wait out the shutdown
        // grace before treating the machine as restarted.
        if (!_sawOffline && now - _armedAt < RestartPolicy.ShutdownGrace)
            return RestartWaitStep.Wait;

        return RestartWaitStep.TryConnect;
    }
}
