using System;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// Local black privacy overlay contract. No UI framework imports here; the
/// real overlay lives in the platform layer.
/// </summary>
public interface IPrivacyScreen
{
    /// <summary>
    /// Ended may fire on a background thread, and subscribers must marshal before touching UI.
    /// RequestAsync, Renew and Release all take the same owner session identifier. CheckFrame can
    /// answer Unknown, which means neither Excluded nor Visible and must not count as protected.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The overlay closed on its own. May fire on a background thread; the
    /// subscriber marshals onto its UI thread.
    /// </summary>
    event Action<PrivacyReason>? Ended;

    /// <summary>
    /// Requests the overlay for one owner session identifier. The caller
    /// presents the same identifier again to renew and release.
    /// </summary>
    Task<PrivacyReason> RequestAsync(string ownerSessionId, bool needsLocalApproval, string peerDisplayId);

    /// <summary>Releases the overlay held for the given owner session.</summary>
    void Release(string ownerSessionId, PrivacyReason reason);

    /// <summary>Extends the lease held for the given owner session.</summary>
    void Renew(string ownerSessionId);

    /// <summary>
    /// Whether the overlay wants capture frames checked by <see cref="CheckFrame"/>.
    /// </summary>
    bool WantsFrame { get; }

    /// <summary>
    /// Self-check of a captured frame for the given monitor.
    /// </summary>
    SelfCheckResult CheckFrame(int monitorIndex, bool isFullFrame, int width, int height, ReadOnlySpan<byte> bgra, int stride);

    /// <summary>
    /// Asks for a fresh self-check.
    /// </summary>
    void RequestRecheck();
}
