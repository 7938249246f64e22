/*
 * Result of PasswordPolicy.Check: Ok, or the first rule the password failed.
 */
namespace RemoteDesktop.Core.Auth;

public enum PasswordCheck : int
{
    Ok = 0, TooShort = 1, TooCommon = 2, TooSimple = 3
}
