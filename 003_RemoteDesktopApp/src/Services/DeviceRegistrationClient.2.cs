using System.Net.Http;
using System.Net.Http.Json;
using RemoteDesktop.Core.Identity;

namespace RemoteDesktop.App.Services;

/// <summary>
/// İlk kullanımda cihazı sunucuya kaydeder ve alınan kimliği saklar.
/// Sonraki açılışlarda saklanan kimlik doğrudan kullanılır; sunucuya
/// ek yük binmez.
/// </summary>
public static class DeviceRegistrationClient
{
    private sealed record RegisterResponse(string DeviceId, string Secret);

    /// <summary>Kimlik varsa onu döndürür; yoksa sunucuya kaydolup üretir.</summary>
    public static async Task<DeviceIdentity> EnsureRegisteredAsync(
        IIdentityStore store,
        string serverBaseUrl)
    {
        // Any stored identity is returned without contacting the server, so registration happens
        // only once per stored identity.
        var existing = store.Load();
        if (existing is not null) return existing;
        return await RegisterNewAsync(store, serverBaseUrl);
    }

    /// <summary>Mevcut kimliği geçersiz sayıp yeni bir cihaz kaydı oluşturur.</summary>
    public static Task<DeviceIdentity> RegisterNewAsync(IIdentityStore store, string serverBaseUrl)
        => RegisterAsync(store, serverBaseUrl);

    /// <summary>
    /// Each call creates its own HttpClient and disposes it afterwards; this runs rarely, not per
    /// request.
    /// </summary>
    private static async Task<DeviceIdentity> RegisterAsync(IIdentityStore store, string serverBaseUrl)
    {
        using var http = new HttpClient { BaseAddress = new Uri(serverBaseUrl) };
        var response = await http.PostAsync("/api/devices/register", content: null);
        // Non-success status throws here, before the store is touched, so a failed registration
        // leaves any old identity as it was.
        response.EnsureSuccessStatusCode();

        // A null JSON body throws instead of saving an identity with missing fields.
        var payload = await response.Content.ReadFromJsonAsync<RegisterResponse>()
            ?? throw new InvalidOperationException("Sunucu geçersiz kayıt yanıtı döndü.");

        var identity = new DeviceIdentity(payload.DeviceId, payload.Secret);
        // The identity is persisted before it is returned, so later launches reuse it through
        // EnsureRegisteredAsync.
        store.Save(identity);
        return identity;
    }
}
