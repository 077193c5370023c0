namespace RemoteDesktop.Core.Net;

/// <summary>Checks the manual-proxy fields of the settings window and joins them into an address.</summary>
public static class ProxyInputValidator
{
    /// <summary>
    /// Builds "scheme://host:port" from the fields (an IPv6 host gets brackets). With authentication on, a
    /// user name is needed unless Windows credentials are used; SOCKS5 can't carry Windows credentials.
    /// </summary>
    public static bool TryBuildAddress(string scheme, string host, string port, bool authOn,
        string userName, bool useWindowsCredentials, out string? address, out string? error)
    {
        address = null;
        host = host.Trim();
        if (host.Contains(':') && !host.StartsWith('[')) host = "[" + host + "]";
        error = scheme is not ("http" or "socks5") ? "Vekil türü yalnız HTTP ya da SOCKS5 olabilir."
            : host.Length == 0 ? "Vekil sunucusunu yazın."
            : Uri.CheckHostName(host.Trim('[', ']')) == UriHostNameType.Unknown ? "Vekil sunucusu geçerli bir ad ya da IP adresi değil."
            : !int.TryParse(port.Trim(), out var p) || p is < 1 or > 65535 ? "Vekil portu 1–65535 arasında bir sayı olmalı."
            : authOn && useWindowsCredentials && scheme == "socks5" ? "SOCKS5 vekili Windows kimlik bilgilerini desteklemez."
            : authOn && !useWindowsCredentials && userName.Trim().Length == 0 ? "Kimlik doğrulama için kullanıcı adını yazın."
            : null;
        if (error is not null) return false;
        address = $"{scheme}://{host}:{int.Parse(port.Trim())}";
        return true;
    }
}
