using System.Net.Http;
using System.Net.Http.Json;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;

namespace RemoteDesktop.App.Services;

public static class DeviceRegistrationClient
{
    /// <summary>
    /// A stored identity is reused. The server is contacted only when Load returns null.
    /// </summary>
    public static async Task<DeviceIdentity> EnsureRegisteredAsync(
        IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
        => store.Load() ?? await RegisterNewAsync(store, serverBaseUrl, proxy);

    public static Task<DeviceIdentity> RegisterNewAsync(
        IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
        => RegisterAsync(store, serverBaseUrl, proxy);

    private sealed record RegisterResponse(string DeviceId, string Secret);

    private static async Task<DeviceIdentity> RegisterAsync(IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
    {
        using var http = new HttpClient(ProxyFactory.CreateHandler(proxy, false)) { BaseAddress = new Uri(serverBaseUrl) };
        var r = await http.PostAsync("/api/devices/register", content: null);
        // A non-success status throws before the body is read.
        r.EnsureSuccessStatusCode();
        var resp = await r.Content.ReadFromJsonAsync<RegisterResponse>()
                   ?? throw new InvalidOperationException("Sunucu geçersiz kayıt yanıtı döndü.");
        var id = new DeviceIdentity(resp.DeviceId, resp.Secret);
        // The identity is saved before it is returned, so the next start reuses it instead of
        // registering again.
        store.Save(id);
        return id;
    }
}
