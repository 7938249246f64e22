namespace RemoteDesktop.Core.Auth;

/// <summary>
/// None means no credential has been chosen yet.
/// </summary>
public enum AuthCredential
{
    None,
    Session,      // tek kullanımlık oturum şifresi
    Persistent    // cihazın kalıcı parolası
}
