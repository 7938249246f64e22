/*
 * Tracks whether a restart is running and when the last one was accepted, both under one lock.
 * TryBegin checks and claims in a single locked step, so two callers cannot both start. GateOpen
 * only reports whether TryBegin would succeed at that moment. Cancel and Complete clear the
 * running flag but keep the acceptance time.
 */
using System;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Allows one restart at a time and enforces the request interval
/// between accepted restarts.
/// </summary>
public sealed class RestartCoordinator
{
    private readonly object _gate = new();
    private DateTime? _lastAccepted;
    private bool _active;

    public bool IsActive
    {
        get
        {
            lock (_gate)
                return _active;
        }
    }

    public bool GateOpen(DateTime now)
    {
        lock (_gate)
        {
            if (_active)
                return false;
            return _lastAccepted is null || now - _lastAccepted.Value >= RestartPolicy.RequestInterval;
        }
    }

    public bool TryBegin(DateTime now, out string? denyReason)
    {
        lock (_gate)
        {
            if (_active || (_lastAccepted is { } last && now - last < RestartPolicy.RequestInterval))
            {
                denyReason = "busy";
                return false;
            }

            _active = true;
            // The interval counts from acceptance: accepted at 12:00:00, a request at 12:00:59 is
            // refused even after Complete, one at 12:01:00 is allowed.
            _lastAccepted = now;
            denyReason = null;
            return true;
        }
    }

    public void Cancel(string reason)
    {
        lock (_gate)
            _active = false;
    }

    public void Complete()
    {
        lock (_gate)
            _active = false;
    }
}
