/*
 * Checks how proxy settings are built from form input, normalized, turned into WebProxy and
 * HttpClientHandler instances, pinned for the agent, and used to describe failures. FixedProxy
 * plays the system proxy: given a target it routes every request there, and given null it bypasses
 * everything. Hub is the destination used to ask whether a proxy would be in effect.
 */
using System.Net;
using System.Net.Http;
using RemoteDesktop.Core.Net;

namespace RemoteDesktop.Core.Tests;

public class ProxyTests
{
    private sealed class FixedProxy(Uri? target) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        public Uri? GetProxy(Uri destination) => target ?? destination;
        public bool IsBypassed(Uri host) => target is null;
    }

    private static readonly Uri Hub = new("https://hub.example.test/");

    [Fact]
    public void Manual_proxy_is_built_from_the_form_and_used_with_its_user()
    {
        // The host is trimmed and joined with the scheme and port into a URI string. The user flag
        // is set and a user name is given, so no error is reported.
        Assert.True(ProxyInputValidator.TryBuildAddress("socks5", " vekil.local ", "1080", true, "ali", false, out var address, out var error));
        Assert.Equal("socks5://vekil.local:1080", address);
        Assert.Null(error);

        // Create returns a WebProxy carrying the user's credentials, and CreateHandler puts the
        // same address into its handler. ToString must not reveal the password.
        var settings = new ProxySettings(ProxyMode.Elle, address, "ali", "gizli");
        var proxy = Assert.IsType<WebProxy>(ProxyFactory.Create(settings));
        Assert.Equal(new Uri("socks5://vekil.local:1080"), proxy.Address);
        Assert.Equal("ali", ((NetworkCredential)proxy.Credentials!).UserName);
        Assert.Equal(proxy.Address, ((WebProxy)ProxyFactory.CreateHandler(settings).Proxy!).Address);
        Assert.True(ProxyFactory.IsActiveFor(settings, Hub));
        Assert.DoesNotContain("gizli", settings.ToString());
    }

    [Theory]
    [InlineData("socks5h://h:1080", true, "socks5://h:1080/")]
    [InlineData("HTTP://h", true, "http://h/")]
    [InlineData("socks5://h", false, null)]
    [InlineData("ftp://h:21", false, null)]
    [InlineData("http://u:p@h:8080", false, null)]
    [InlineData("http://h:8080/path", false, null)]
    [InlineData("  ", false, null)]
    public void Address_normalization(string input, bool ok, string? expected)
    {
        Assert.Equal(ok, ProxySettings.TryNormalizeAddress(input, out var uri, out var error));
        Assert.Equal(expected, uri?.ToString());
        Assert.Equal(ok, error is null);
    }

    [Theory]
    [InlineData("h", "", false)]
    [InlineData("2001:db8::1", "8080", false)]
    [InlineData("", "8080", false)]
    [InlineData("[2001:db8::1]", "8080", true)]
    public void Form_fields_are_checked(string host, string port, bool ok)
    {
        Assert.Equal(ok, ProxyInputValidator.TryBuildAddress("http", host, port, false, null, false, out _, out var error));
        Assert.Equal(ok, error is null);
    }

    [Fact]
    public void Missing_user_is_reported_before_the_address()
    {
        // Both the user name and the host are invalid. The error must mention the user, which
        // shows the user check runs first.
        Assert.False(ProxyInputValidator.TryBuildAddress("http", "bad host", "1", true, " ", false, out _, out var error));
        Assert.Contains("kullanıcı", error);
    }

    [Fact]
    public void No_proxy_and_system_modes()
    {
        // Yok mode gives a WebProxy with no address, which proxies nothing. Null settings or an
        // unparsable manual address give no proxy object at all.
        var none = Assert.IsType<WebProxy>(ProxyFactory.Create(new ProxySettings(ProxyMode.Yok)));
        Assert.Null(none.Address);
        Assert.False(ProxyFactory.IsActiveFor(new ProxySettings(ProxyMode.Yok), Hub));
        Assert.Null(ProxyFactory.Create(null));
        Assert.Null(ProxyFactory.Create(new ProxySettings(ProxyMode.Elle, "bad address")));

        // With null settings, IsActiveFor asks the given system proxy and reports active only when
        // it does not bypass the destination.
        Assert.True(ProxyFactory.IsActiveFor(null, Hub, new FixedProxy(new Uri("http://corp:3128"))));
        Assert.False(ProxyFactory.IsActiveFor(null, Hub, new FixedProxy(null)));

        var windows = new ProxySettings(UseWindowsCredentials: true);
        // Windows credentials go into DefaultProxyCredentials for the normal handler but not for a
        // handler built for the agent.
        Assert.NotNull(ProxyFactory.CreateHandler(windows).DefaultProxyCredentials);
        Assert.Null(ProxyFactory.CreateHandler(windows, forAgent: true).DefaultProxyCredentials);
    }

    [Fact]
    public void Agent_snapshot_pins_the_system_proxy_without_credentials()
    {
        // SnapshotForAgent resolves the system proxy for Hub into a manual setting and drops the
        // user name, password and Windows-credential flag. With no system proxy in effect it
        // returns null. A manual setting is kept as it is, except that the Windows-credential flag
        // is cleared.
        var snapshot = ProxyFactory.SnapshotForAgent(new ProxySettings(UserName: "u", Password: "p", UseWindowsCredentials: true), Hub, new FixedProxy(new Uri("http://corp:3128")));
        Assert.Equal(new ProxySettings(ProxyMode.Elle, "http://corp:3128"), snapshot);

        Assert.Null(ProxyFactory.SnapshotForAgent(null, Hub, new FixedProxy(null)));
        var manual = new ProxySettings(ProxyMode.Elle, "http://m:1", "u", "p", true);
        Assert.Equal(manual with { UseWindowsCredentials = false }, ProxyFactory.SnapshotForAgent(manual, Hub));
    }

    [Fact]
    public void Failures_are_described_by_the_first_http_error()
    {
        var http = new HttpRequestException(HttpRequestError.ProxyTunnelError, "x");
        // DescribeFailure looks past a TaskCanceledException to an inner HttpRequestException and
        // describes its error kind. Without one it reports a timeout, and any other exception is
        // named by its type.
        Assert.Contains("reddetti", ProxyFactory.DescribeFailure(new TaskCanceledException("t", http)));
        Assert.StartsWith("Zaman aşımı", ProxyFactory.DescribeFailure(new TaskCanceledException()));
        Assert.Contains("IOException", ProxyFactory.DescribeFailure(new IOException()));
    }
}
