/*
 * Proxy mode choice: three named values, numbered explicitly from 0 to 2.
 */
namespace RemoteDesktop.Core.Net;

public enum ProxyMode : int
{
    Sistem = 0, Elle = 1, Yok = 2
}
