/*
 * Serves a signed update manifest from the signalling server fixture and checks that SelfUpdater
 * offers it only when the signing key is in the trusted set it is given.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RemoteDesktop.App.Update;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Tests.App;

public sealed class SelfUpdaterTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory for the executable
    /// path, removed in Dispose.
    /// </summary>
    private readonly string _exeDir = Directory.CreateTempSubdirectory("rd-app-").FullName;

    public void Dispose() => Directory.Delete(_exeDir, true);

    private SelfUpdater Updater(IReadOnlyDictionary<int, byte[]>? trusted)
    {
        // The getter and setter lambdas share this local, so settings the updater saves are what
        // it reads next.
        var settings = new AppSettings(new byte[16], null);
        return new SelfUpdater(new HttpClient(), server.BaseUrl, Path.Combine(_exeDir, "Rallazo.exe"), "1.0.0",
            () => settings, s => settings = s, _ => { }, isPackaged: false, isElevated: false, trusted);
    }

    [Fact]
    public async Task Update_is_offered_when_signed_by_a_trusted_key_and_refused_with_none()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "99.0.0", channel = "stable", url = "Rallazo-99.exe", sha256 = new string('0', 64), size = 1,
        });
        var channelDir = Directory.CreateDirectory(Path.Combine(server.UpdatesDir, "stable")).FullName;
        File.WriteAllBytes(Path.Combine(channelDir, "manifest.json"), manifest);
        // The signature is made in DER form over the same bytes written to manifest.json;
        // serialising the manifest again could change the bytes and break the check.
        File.WriteAllBytes(Path.Combine(channelDir, "manifest.sig"), key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        var offered = await Updater(new Dictionary<int, byte[]> { [7] = key.ExportSubjectPublicKeyInfo() })
            .CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckKind.Offer, offered.Kind);
        Assert.Equal("99.0.0", offered.Manifest!.Version);

        // The shipped program trusts no key (UpdateTrust holds none), so the same manifest is refused.
        var refused = await Updater(trusted: null).CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckKind.Nothing, refused.Kind);
        Assert.Equal(ManifestCheck.BadSignature, refused.Rejected);
    }
}
