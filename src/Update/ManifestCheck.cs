/*
 * Outcome of an update manifest check: Ok, or one named rejection reason.
 */
namespace RemoteDesktop.Core.Update;

public enum ManifestCheck : int
{
    Ok = 0, BadSignature = 1, RevokedKey = 2, UnknownKey = 3, WrongProduct = 4,
    WrongChannel = 5, NotNewer = 6, BadFileName = 7, BadSize = 8, Malformed = 9
}
