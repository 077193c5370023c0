using System.Net.Http;
using System.Net.Http.Json;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;

namespace RemoteDesktop.App.Services;

/// <summary>
/// İlk kullanımda cihazı sunucuya kaydeder ve alınan kimliği saklar.
/// Sonraki açılışlarda saklanan kimlik doğrudan kullanılır; sunucuya
/// ek yük binmez.
/// </summary>
public static class DeviceRegistrationClient
{
    /// <summary>Kimlik varsa onu döndürür; yoksa sunucuya kaydolup üretir.</summary>
    /// <remarks>
    /// A stored identity is reused. The server is contacted only when Load returns null.
    /// </remarks>
    public static async Task<DeviceIdentity> EnsureRegisteredAsync(
        IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
        // Any stored identity is returned without contacting the server, so registration happens
        // only once per stored identity.
        => store.Load() ?? await RegisterNewAsync(store, serverBaseUrl, proxy);

    /// <summary>Mevcut kimliği geçersiz sayıp yeni bir cihaz kaydı oluşturur.</summary>
    public static Task<DeviceIdentity> RegisterNewAsync(
        IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
        => RegisterAsync(store, serverBaseUrl, proxy);

    private sealed record RegisterResponse(string DeviceId, string Secret);

    /// <summary>
    /// Each call creates its own HttpClient and disposes it afterwards; this runs rarely, not per
    /// request.
    /// </summary>
    private static async Task<DeviceIdentity> RegisterAsync(IIdentityStore store, string serverBaseUrl, ProxySettings? proxy = null)
    {
        using var http = new HttpClient(ProxyFactory.CreateHandler(proxy, false)) { BaseAddress = new Uri(serverBaseUrl) };
        var r = await http.PostAsync("/api/devices/register", content: null);
        // A non-success status throws before the body is read.
        // Non-success status throws here, before the store is touched, so a failed registration
        // leaves any old identity as it was.
        r.EnsureSuccessStatusCode();
        // A null JSON body throws instead of saving an identity with missing fields.
        var resp = await r.Content.ReadFromJsonAsync<RegisterResponse>()
                   ?? throw new InvalidOperationException("Sunucu geçersiz kayıt yanıtı döndü.");
        var id = new DeviceIdentity(resp.DeviceId, resp.Secret);
        // The identity is saved before it is returned, so the next start reuses it instead of
        // registering again.
        store.Save(id);
        return id;
    }
}
