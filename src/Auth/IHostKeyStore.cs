namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Per-device host key pair. The core knows only THIS interface; the
/// OS-specific storage lives in the platform layer.
/// </summary>
public interface IHostKeyStore
{
    /// <summary>
    /// One ECDsa instance carries the device key pair the core uses.
    /// </summary>
    System.Security.Cryptography.ECDsa Load();
}
