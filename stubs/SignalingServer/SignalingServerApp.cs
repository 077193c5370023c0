// Stand-in for the signalling server (the real one can't be had). It serves the SignalR hub
// /hub/signaling, POST /api/devices/register and GET /api/version/latest, as the program expects.
using MessagePack;
using MessagePack.Resolvers;

namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>Builds the stand-in server. Settings (appsettings, environment or --Key=value):
/// <c>Urls</c> (default http://127.0.0.1:5199), <c>DataDir</c> (where registrations are kept,
/// default ./signaling-data), <c>LatestVersion</c> (what /api/version/latest reports) and
/// <c>UpdatesDir</c> (update files, default {DataDir}/updates; see <see cref="UpdateFiles"/>).</summary>
public static class SignalingServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5199";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["Urls"])) builder.WebHost.UseUrls(DefaultUrl);
        var dataDir = builder.Configuration["DataDir"] ?? Path.Combine(Environment.CurrentDirectory, "signaling-data");
        builder.Services.AddSingleton(new DeviceRegistry(dataDir));
        builder.Services.AddSingleton<SessionRouter>();
        builder.Services.AddSingleton<UdpRelay>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UdpRelay>());
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 4 * 1024 * 1024)
            .AddMessagePackProtocol(o => o.SerializerOptions = MessagePackSerializerOptions.Standard
                .WithResolver(ContractlessStandardResolver.Instance)
                .WithSecurity(MessagePackSecurity.UntrustedData));

        var app = builder.Build();
        app.MapHub<SignalingHub>("/hub/signaling");
        app.MapPost("/api/devices/register", (DeviceRegistry devices) =>
        {
            var (id, secret) = devices.Register();
            return Results.Ok(new { deviceId = id, secret });
        });
        var latest = builder.Configuration["LatestVersion"] ?? "0.0.0";
        app.MapGet("/api/version/latest", () => Results.Ok(new { version = latest, downloadUrl = "" }));
        app.MapUpdateFiles(builder.Configuration["UpdatesDir"] ?? Path.Combine(dataDir, "updates"));
        return app;
    }
}
