using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Every condition that decides whether a host-initiated restart can be
/// offered on a session.
/// </summary>
public readonly record struct RestartGateInput(
    bool V2,
    bool Authenticated,
    bool Stopping,
    AuthCredential Credential,
    bool ControlAllowed,
    bool FeatureAllowed,
    bool ServiceRunning,
    bool MachineFlagUpToDate,
    bool ServiceExeOk,
    bool ShutdownPrivilege,
    bool Packaged,
    bool IsAgent,
    bool CountdownUiAvailable);
