namespace RemoteDesktop.Core.Session;

/// <summary>
/// Host→client notice of the privacy screen's state.
///
/// On = whether the screen is on.
/// Reason = why.
/// </summary>
public sealed record PrivacyState(bool On, PrivacyReason Reason);

/// <summary>
/// A viewer's request to turn the screen on or off.
/// </summary>
public sealed record PrivacySet(bool On);
