using System;
using System.Net;
using System.Net.Http;

namespace RemoteDesktop.Core.Net;

/// <summary>
/// Turns proxy settings into the proxy objects used by the HTTP stack.
/// </summary>
public static class ProxyFactory
{
    /// <summary>
    /// The explicit proxy for the settings, or null when the .NET default
    /// (system) proxy applies or a manual address is invalid.
    /// </summary>
    public static IWebProxy? Create(ProxySettings? s, bool forAgent = false)
    {
        // Null settings behave like the system proxy.
        switch (s?.Mode ?? ProxyMode.Sistem)
        {
            case ProxyMode.Elle:
                // s is not null here, because null settings map to the system mode. An invalid
                // manual address returns null, which callers treat like the default proxy.
                if (!ProxySettings.TryNormalizeAddress(s!.Address, out var address, out _))
                    return null;

                var proxy = new WebProxy(address) { UseDefaultCredentials = false };
                // An explicit user name wins over the Windows account. The Agent never gets the
                // default credentials.
                if (!string.IsNullOrEmpty(s.UserName))
                    proxy.Credentials = new NetworkCredential(s.UserName, s.Password ?? string.Empty);
                else if (s.UseWindowsCredentials && !forAgent)
                    proxy.UseDefaultCredentials = true;
                return proxy;

            case ProxyMode.Yok:
                // A WebProxy with no address sends requests directly. This differs from null,
                // which means the default proxy.
                return new WebProxy();

            default:
                return null;
        }
    }

    /// <summary>
    /// Gives the process-wide default proxy the Windows identity when the
    /// system proxy is used with the Windows account.
    /// </summary>
    public static bool ConfigureProcess(ProxySettings? s, bool forAgent)
    {
        if (forAgent || s is null || s.Mode != ProxyMode.Sistem || !s.UseWindowsCredentials)
            return false;

        // This changes the process-wide default proxy for every HttpClient that uses it.
        // CreateHandler only sets the credentials on its own handler.
        HttpClient.DefaultProxy.Credentials = CredentialCache.DefaultCredentials;
        return true;
    }

    public static SocketsHttpHandler CreateHandler(ProxySettings? s, bool forAgent = false)
    {
        var handler = new SocketsHttpHandler();
        var proxy = Create(s, forAgent);
        if (proxy != null)
        {
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }
        else if (!forAgent && s is not null && s.Mode == ProxyMode.Sistem && s.UseWindowsCredentials)
        {
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
        }
        return handler;
    }

    /// <summary>Whether a connection to the hub actually goes through a proxy.</summary>
    public static bool IsActiveFor(ProxySettings? s, Uri hub, IWebProxy? systemProxy = null)
    {
        switch (s?.Mode ?? ProxyMode.Sistem)
        {
            case ProxyMode.Elle:
                // An invalid manual address falls through to the system proxy check, matching
                // Create returning null.
                if (ProxySettings.TryNormalizeAddress(s!.Address, out _, out _))
                    return true;
                break;

            case ProxyMode.Yok:
                return false;
        }

        var proxy = systemProxy ?? HttpClient.DefaultProxy;
        try
        {
            if (proxy.IsBypassed(hub))
                return false;
            var resolved = proxy.GetProxy(hub);
            // GetProxy returns the hub itself when there is no proxy, so only a different URI
            // counts as proxied. A failing system proxy lookup counts as not proxied.
            return resolved != null && resolved != hub;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The first HttpRequestException in the inner-exception chain is classified. Example: a
    /// cancellation wrapping an HttpRequestException is reported by its HTTP error, not as a
    /// timeout.
    /// </summary>
    public static string DescribeFailure(Exception ex) => Classify(FirstHttpError(ex) ?? ex);

    private static HttpRequestException? FirstHttpError(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException http)
                return http;
        }
        return null;
    }

    private static string Classify(Exception ex)
    {
        if (ex is HttpRequestException http)
        {
            return http.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "Vekil adı çözülemedi",
                HttpRequestError.ConnectionError => "Vekile ulaşılamadı (adres/port?)",
                HttpRequestError.ProxyTunnelError => "Vekil bağlantıyı reddetti (kimlik bilgisi?)",
                _ => "Sunucuya ulaşılamadı (" + http.HttpRequestError + ")",
            };
        }

        if (ex is OperationCanceledException)
            return "Zaman aşımı: vekil ya da sunucu yanıt vermedi";

        return "Sunucuya ulaşılamadı (" + ex.GetType().Name + ")";
    }

    /// <summary>
    /// The settings handed to the Agent: the Windows-account switch is
    /// dropped, and a system proxy that resolves to a concrete proxy for
    /// the hub is pinned as a manual one without credentials.
    /// </summary>
    public static ProxySettings? SnapshotForAgent(ProxySettings? s, Uri hub, IWebProxy? systemProxy = null)
    {
        // The Windows-account switch is dropped for every mode, including manual and no-proxy
        // settings.
        var snapshot = (s ?? new ProxySettings(ProxyMode.Sistem)) with { UseWindowsCredentials = false };
        if (snapshot.Mode != ProxyMode.Sistem)
            return snapshot;

        var proxy = systemProxy ?? HttpClient.DefaultProxy;
        try
        {
            if (!proxy.IsBypassed(hub))
            {
                var resolved = proxy.GetProxy(hub);
                if (resolved != null && resolved != hub
                    && ProxySettings.TryNormalizeAddress(resolved.GetLeftPart(UriPartial.Authority), out var address, out _))
                {
                    return snapshot with
                    {
                        Mode = ProxyMode.Elle,
                        Address = address.ToString().TrimEnd('/'),
                        UserName = null,
                        Password = null,
                    };
                }
            }
        }
        catch (Exception)
        {
        }

        // When the lookup is bypassed, gives no proxy or throws, supplied settings stay in system
        // mode without a user name or password. With no settings, null is returned.
        if (s is not null)
            return snapshot with { UserName = null, Password = null };
        return null;
    }
}
