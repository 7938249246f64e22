using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesktop.Core.Net;

/// <summary>
/// How the program reaches the server: the system proxy, no proxy, or a
/// manually entered http/socks5 proxy.
/// </summary>
public sealed record ProxySettings(
    ProxyMode Mode = ProxyMode.Sistem,
    string? Address = null,
    string? UserName = null,
    string? Password = null,
    bool UseWindowsCredentials = false,
    byte[]? Stamp = null)
{
    /// <summary>
    /// Validates a manual proxy address and reduces it to scheme, host and
    /// port. socks5h is accepted as socks5.
    /// </summary>
    public static bool TryNormalizeAddress(string? input, [NotNullWhen(true)] out Uri? address, out string? error)
    {
        address = null;
        error = null;

        var text = input?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            error = "Vekil adresi boş.";
            return false;
        }

        if (text.StartsWith("socks5h://", StringComparison.OrdinalIgnoreCase))
            text = "socks5://" + text.Substring("socks5h://".Length);

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            error = "Vekil adresi geçersiz.";
            return false;
        }

        if (uri.Scheme is not ("http" or "socks5"))
        {
            error = "Yalnız http ve socks5 desteklenir.";
            return false;
        }

        if (string.IsNullOrEmpty(uri.Host))
        {
            error = "Vekil adresinde sunucu adı yok.";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "Adreste kullanıcı bilgisi olamaz; kullanıcı adı ve şifreyi ayrı girin.";
            return false;
        }

        if (uri.AbsolutePath is not ("" or "/") || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "Adreste yol ya da sorgu olamaz.";
            return false;
        }

        if (uri.Port is < 1 or > 65535)
        {
            error = "Port 1-65535 olmalı (socks5 için açıkça yazılmalı).";
            return false;
        }

        address = new Uri($"{uri.Scheme}://{uri.Host}:{uri.Port}");
        return true;
    }

    /// <summary>
    /// Only a manual proxy needs an address, so the other modes are valid even with Address null.
    /// </summary>
    public bool IsValid => Mode != ProxyMode.Elle || TryNormalizeAddress(Address, out _, out _);

    /// <summary>The mode name, or the proxy's authority for a valid manual proxy.</summary>
    public string Describe()
    {
        if (Mode != ProxyMode.Elle || !TryNormalizeAddress(Address, out var address, out _))
            return Mode.ToString();
        return address.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public ProxySettings WithNewStamp() => this with { Stamp = RandomNumberGenerator.GetBytes(16) };

    private bool PrintMembers(StringBuilder b)
    {
        // The password is never printed.
        b.Append(Mode).Append(' ').Append(Describe());
        if (!string.IsNullOrEmpty(UserName))
            b.Append(" kullanıcı=").Append(UserName).Append(" şifre=***");
        if (UseWindowsCredentials)
            b.Append(" windows-hesabı");
        return true;
    }
}
