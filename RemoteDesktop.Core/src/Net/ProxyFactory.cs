using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace RemoteDesktop.Core.Net;

/// <summary>
/// Turns <see cref="ProxySettings"/> into what .NET uses: handlers for HttpClient, an
/// <see cref="IWebProxy"/> for the hub, and the process-wide default. Null settings mean the system
/// proxy. <c>forService</c> marks the lock-screen service as the caller; it gets the same proxy.
/// </summary>
public static class ProxyFactory
{
    /// <summary>The system proxy as the process found it, before <see cref="ConfigureProcess"/> replaced it.</summary>
    private static readonly IWebProxy SystemProxy = HttpClient.DefaultProxy;

    public static HttpMessageHandler CreateHandler(ProxySettings? proxy, bool forService = false) =>
        new SocketsHttpHandler
        {
            UseProxy = proxy?.Mode != ProxyMode.DirectOnly,
            // Not the process default: ConfigureProcess has set that to the saved settings.
            Proxy = Create(proxy, forService) ?? SystemProxy,
        };

    /// <summary>The proxy to use; null = the process default (the system proxy unless configured).</summary>
    public static IWebProxy? Create(ProxySettings? proxy, bool forService = false) => proxy?.Mode switch
    {
        ProxyMode.DirectOnly => new WebProxy(),   // no address: every request is bypassed, i.e. direct
        ProxyMode.Manual when ProxySettings.TryNormalizeAddress(proxy.Address, out var uri, out _) =>
            new WebProxy(uri!) { Credentials = Credentials(proxy) },
        ProxyMode.Manual => throw new InvalidOperationException("Vekil adresi geçersiz: " + proxy.Address),
        _ when proxy?.UseWindowsCredentials == true => new CredentialedProxy(SystemProxy, CredentialCache.DefaultCredentials),
        _ => null,
    };

    /// <summary>Sets <see cref="HttpClient.DefaultProxy"/>, which every handler without its own proxy uses.</summary>
    public static void ConfigureProcess(ProxySettings? proxy, bool forService = false)
        => HttpClient.DefaultProxy = Create(proxy, forService) ?? SystemProxy;

    /// <summary>
    /// Whether a request to <paramref name="target"/> goes through a proxy. <paramref name="system"/>
    /// stands for the system proxy (null = this machine's); asking it may take a while (auto-detection).
    /// </summary>
    public static bool IsActiveFor(ProxySettings? proxy, Uri target, IWebProxy? system)
    {
        if (proxy?.Mode == ProxyMode.DirectOnly) return false;
        var p = proxy?.Mode == ProxyMode.Manual ? Create(proxy)! : system ?? SystemProxy;
        return !p.IsBypassed(target) && p.GetProxy(target) is { } via && via != target;
    }

    /// <summary>A Turkish sentence for the user about a failed request through the proxy settings.</summary>
    public static string DescribeFailure(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } =>
            "Vekil kimlik doğrulamasını kabul etmedi (407). Kullanıcı adını ve şifreyi denetleyin.",
        HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError } =>
            "Vekil sunucuya bağlantı kurmadı. Vekil adresini ve türünü (HTTP/SOCKS5) denetleyin.",
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } =>
            "Vekil ya da sunucu adı çözümlenemedi. Adresi denetleyin.",
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } or SocketException =>
            "Bağlantı kurulamadı: vekil ya da sunucu yanıt vermiyor.",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } or AuthenticationException =>
            "Güvenli bağlantı kurulamadı.",
        TaskCanceledException or TimeoutException => "Zaman aşımı: yanıt gelmedi.",
        _ => "Bağlantı başarısız: " + ex.Message,
    };

    private static ICredentials? Credentials(ProxySettings p) =>
        p.UseWindowsCredentials ? CredentialCache.DefaultCredentials
        : string.IsNullOrEmpty(p.UserName) ? null
        : new NetworkCredential(p.UserName, p.Password ?? "");

    /// <summary>The system proxy with the signed-in Windows user's credentials.</summary>
    private sealed class CredentialedProxy(IWebProxy inner, ICredentials credentials) : IWebProxy
    {
        public ICredentials? Credentials { get; set; } = credentials;
        public Uri? GetProxy(Uri destination) => inner.GetProxy(destination);
        public bool IsBypassed(Uri host) => inner.IsBypassed(host);
    }
}
