using System;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Host-side handling of a restart requested by the controller. The reply
/// callback reports the restart state, a message and a number.
/// </summary>
public interface IRestartHandler
{
    /// <summary>
    /// Both members take the same HostSession, so the offer and the request concern one session.
    /// </summary>
    bool CanOffer(HostSession session);

    void Request(HostSession session, string mode, Action<RestartState, string, int> reply);
}
