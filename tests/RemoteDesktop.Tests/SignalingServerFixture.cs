using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RemoteDesktop.Core.Identity;
using RemoteDesktop.SignalR;
using RemoteDesktop.Stubs.SignalingServer;

namespace RemoteDesktop.Tests;

/// <summary>The stand-in signalling server, in-process on 127.0.0.1 with a free port.</summary>
public sealed class SignalingServerFixture : IAsyncLifetime
{
    private WebApplication? _app;
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "rd-signaling-" + Guid.NewGuid().ToString("N"));

    public string BaseUrl { get; private set; } = "";
    public string HubUrl => BaseUrl + "/hub/signaling";
    /// <summary>The stand-in's update folder (its default, {DataDir}/updates); files put under {tag}/ are served.</summary>
    public string UpdatesDir => Path.Combine(_dataDir, "updates");
    /// <summary>The stand-in's UDP relay port (a free one, as the HTTP port is).</summary>
    public int UdpRelayPort => _app!.Services.GetRequiredService<UdpRelay>().Port;

    public async Task InitializeAsync()
    {
        _app = SignalingServerApp.Build(["--urls=http://127.0.0.1:0", "--DataDir=" + _dataDir]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }

    public async Task<DeviceIdentity> RegisterAsync()
    {
        using var http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        var resp = await http.PostAsync("/api/devices/register", null);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<Registered>();
        return new DeviceIdentity(body!.DeviceId, body.Secret);
    }

    /// <summary>Registers a new device and signs it in through the real client.</summary>
    public async Task<(SignalRSignalingClient Client, DeviceIdentity Identity)> SignInNewAsync()
    {
        var identity = await RegisterAsync();
        var client = new SignalRSignalingClient(HubUrl);
        await client.ConnectAsync(identity);
        return (client, identity);
    }

    private sealed record Registered(string DeviceId, string Secret);
}
