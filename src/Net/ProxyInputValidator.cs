using System.Linq;

namespace RemoteDesktop.Core.Net;

/// <summary>
/// Builds a proxy address from the separate scheme, host and port fields
/// of the settings form.
/// </summary>
public static class ProxyInputValidator
{
    public static bool TryBuildAddress(string scheme, string? host, string? port, bool authRequired,
        string? userName, bool windowsAccount, out string address, out string? error)
    {
        address = string.Empty;
        host = (host ?? "").Trim();
        port = (port ?? "").Trim();

        if (host.Length == 0)
        {
            error = "Vekil adresi boş.";
            return false;
        }

        // This check runs before the address is parsed, so a missing user name is reported even
        // for a bad host.
        if (authRequired && !windowsAccount && string.IsNullOrWhiteSpace(userName))
        {
            error = "Kimlik doğrulama için kullanıcı adı girin ya da Windows hesabı kutusunu işaretleyin.";
            return false;
        }

        // A full address typed into the host field is taken as it is.
        if (host.Contains("://"))
        {
            address = host;
            return ProxySettings.TryNormalizeAddress(address, out _, out error);
        }

        // Two or more colons without brackets means a bare IPv6 address. A single colon is not
        // caught here.
        if (!host.StartsWith('[') && host.Count(c => c == ':') >= 2)
        {
            error = "IPv6 adresi köşeli parantez içinde yazılmalı, örneğin [2001:db8::1].";
            return false;
        }

        if (port.Length == 0)
        {
            error = "Port boş olamaz (1-65535).";
            return false;
        }

        address = $"{scheme}://{host}:{port}";
        return ProxySettings.TryNormalizeAddress(address, out _, out error);
    }
}
