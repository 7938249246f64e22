/*
 * Update channel choice: three named values, numbered explicitly from 0 to 2.
 */
namespace RemoteDesktop.Core.Update;

public enum UpdateChannel : int
{
    Kararli = 0, Beta = 1, Kapali = 2
}
