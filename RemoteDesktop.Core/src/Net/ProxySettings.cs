namespace RemoteDesktop.Core.Net;

/// <summary>How the program reaches the server. Values are the settings window's radio tags.</summary>
public enum ProxyMode
{
    /// <summary>The system's proxy settings.</summary>
    None = 0,
    /// <summary>A given HTTP or SOCKS5 proxy.</summary>
    Manual = 1,
    /// <summary>No proxy at all.</summary>
    DirectOnly = 2,
}

/// <summary>
/// Proxy choice. <see cref="Address"/> is a normalized "http://host:port" or "socks5://host:port"
/// (manual mode only). <see cref="Stamp"/> changes whenever the choice changes, so the lock-screen
/// service can tell that its copy is stale.
/// </summary>
public sealed record ProxySettings(
    ProxyMode Mode, string? Address, string? UserName, string? Password,
    bool UseWindowsCredentials, string? Stamp)
{
    /// <summary>Text for logs and notices; never shows the password.</summary>
    public string Describe()
    {
        var who = UseWindowsCredentials ? " (Windows kimlik bilgileri)"
            : string.IsNullOrEmpty(UserName) ? "" : $" (kullanıcı: {UserName})";
        return Mode switch
        {
            ProxyMode.Manual => Address + who,
            ProxyMode.DirectOnly => "Doğrudan (vekilsiz)",
            _ => "Sistem" + who,
        };
    }

    public ProxySettings WithNewStamp() => this with { Stamp = Guid.NewGuid().ToString("N") };

    /// <summary>
    /// Accepts "http://host:port" or "socks5://host:port" (no scheme means http; http without a port
    /// means 80). The result has no path, query or user info.
    /// </summary>
    public static bool TryNormalizeAddress(string? address, out Uri? uri, out string? error)
    {
        uri = null;
        var text = address?.Trim() ?? "";
        if (text.Length == 0) { error = "Vekil adresi boş."; return false; }
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) || parsed.Host.Length == 0)
        {
            error = "Vekil adresi geçersiz.";
            return false;
        }
        if (parsed.Scheme is not ("http" or "socks5"))
        {
            error = "Vekil türü yalnız http ya da socks5 olabilir.";
            return false;
        }
        if (parsed.UserInfo.Length > 0 || parsed.AbsolutePath != "/" || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
        {
            error = "Vekil adresi yalnız sunucu ve port içermeli.";
            return false;
        }
        if (parsed.Port is < 1 or > 65535)
        {
            error = "Vekil portu 1–65535 arasında olmalı.";
            return false;
        }
        uri = new Uri($"{parsed.Scheme}://{parsed.Host}:{parsed.Port}");
        error = null;
        return true;
    }
}
