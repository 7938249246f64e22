namespace RemoteDesktop.Core.Session;

/// <summary>
/// Pings the peer every interval and raises PeerLost once when nothing has called Touch within the
/// timeout. Dispose stops it.
/// </summary>
public sealed class SessionHeartbeat : IDisposable
{
    private readonly Action _ping;
    private readonly TimeSpan _timeout;
    private readonly Timer _timer;
    private long _lastTouch = Environment.TickCount64;
    private int _lost;

    public event Action? PeerLost;

    public SessionHeartbeat(Action ping, TimeSpan interval, TimeSpan timeout)
    {
        _ping = ping;
        _timeout = timeout;
        _timer = new Timer(_ => Tick(), null, interval, interval);
    }

    /// <summary>Something arrived from the peer: it is alive.</summary>
    public void Touch() => Interlocked.Exchange(ref _lastTouch, Environment.TickCount64);

    private void Tick()
    {
        if (Volatile.Read(ref _lost) != 0)
            return;
        if (Environment.TickCount64 - Interlocked.Read(ref _lastTouch) > _timeout.TotalMilliseconds)
        {
            if (Interlocked.Exchange(ref _lost, 1) == 0)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                PeerLost?.Invoke();
            }
            return;
        }
        try
        {
            _ping();
        }
        catch (Exception)
        {
            // A failed send is what the timeout is there to notice.
        }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _lost, 1);
        _timer.Dispose();
    }
}
