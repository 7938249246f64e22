/*
 * Keeps a byte-count congestion window that starts at the minimum. It grows by half of each
 * acknowledged byte count, shrinks to 60 percent on a loss and stays between the minimum and the
 * maximum. Senders call CanSend before adding bytes in flight.
 */
using System;

namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// AIMD congestion window (TCP NewReno in spirit) over reliable bytes in flight.
/// Backpressure prevents burying many fragments in an already-lossy link.
/// </summary>
public sealed class RudpCongestion
{
    private readonly int _minWindowBytes;
    private readonly int _maxWindowBytes;
    private int _windowBytes;

    public RudpCongestion(int minWindowBytes = 16 * 1024, int maxWindowBytes = 4 * 1024 * 1024)
    {
        _minWindowBytes = minWindowBytes;
        _maxWindowBytes = maxWindowBytes;
        // With the defaults the window starts at 16384; OnAck(1200) adds 600, and OnLoss at 20000
        // gives 12000, which is raised back to 16384.
        _windowBytes = minWindowBytes;
    }

    /// <summary>Current congestion window.</summary>
    public int WindowBytes => _windowBytes;

    /// <summary>Cumulative ACK advances: grow window.</summary>
    public void OnAck(int ackedBytes) => _windowBytes = Math.Min(_maxWindowBytes, _windowBytes + Math.Max(1, (int)(ackedBytes * 0.5)));

    /// <summary>Retransmission timeout: shrink window (congestion signal).</summary>
    public void OnLoss() => _windowBytes = Math.Max(_minWindowBytes, (int)(_windowBytes * 0.6));

    /// <summary>False if window full: caller waits for ACKs before queueing next.</summary>
    public bool CanSend(int inFlightBytes, int nextBytes) => inFlightBytes + nextBytes <= _windowBytes;
}
