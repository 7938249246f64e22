/*
 * Holds per-installation settings: authentication salt, optional persistent password key, session
 * password length and a concurrent session cap.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Settings;

public record AppSettings(
    byte[] AuthSalt,
    byte[]? PersistentPasswordKey = null,
    int SessionPasswordLength = SessionPassword.DefaultLength,
    int MaxConcurrentSessions = 5)
{
    /// <summary>
    /// Both null and a zero-length array count as having no persistent password.
    /// </summary>
    public bool HasPersistentPassword => PersistentPasswordKey is { Length: > 0 };
}
