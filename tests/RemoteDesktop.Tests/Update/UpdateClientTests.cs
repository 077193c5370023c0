/*
 * Runs the update client against the fixture's update folder, where files written under
 * UpdatesDir/stable are what the client fetches. One test checks that a published channel returns
 * the manifest and signature bytes unchanged, while an unpublished channel reports NotFound. The
 * other checks that a download whose SHA-256 matches the manifest is kept and reported Verified. A
 * download checked against a different hash returns HashMismatch with no file and leaves the
 * target folder empty.
 */
using System.Security.Cryptography;
using RemoteDesktop.Core.Update;
using RemoteDesktop.Windows.Update;

namespace RemoteDesktop.Tests.Update;

/// <summary>The self-updater's client against the stand-in server's update folder.</summary>
public sealed class UpdateClientTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    /// <summary>
    /// One HttpClient is shared by all tests, and each test builds a fresh UpdateClient around it.
    /// </summary>
    private static readonly HttpClient Http = new();

    private UpdateClient Client() => new(Http, server.BaseUrl, server.BaseUrl + "/api/update/stable/");

    private string Publish(string file, byte[] content)
    {
        // CreateDirectory also succeeds when the folder exists, so repeated Publish calls write
        // into one stable folder.
        var dir = Directory.CreateDirectory(Path.Combine(server.UpdatesDir, "stable")).FullName;
        File.WriteAllBytes(Path.Combine(dir, file), content);
        return dir;
    }

    [Fact]
    public async Task A_published_channel_gives_manifest_and_signature_and_a_missing_one_is_NotFound()
    {
        // The bytes are arbitrary; the test checks only that they come back byte for byte.
        Publish("manifest.json", [1, 2, 3]);
        Publish("manifest.sig", [4, 5]);

        var found = await Client().FetchManifestAsync("stable", CancellationToken.None);
        Assert.Equal(ManifestFetchStatus.Ok, found.Status);
        Assert.Equal([1, 2, 3], found.Manifest);
        Assert.Equal([4, 5], found.Signature);

        var missing = await Client().FetchManifestAsync("beta", CancellationToken.None);
        Assert.Equal(ManifestFetchStatus.NotFound, missing.Status);
    }

    [Fact]
    public async Task Only_a_package_matching_the_manifest_hash_is_kept()
    {
        byte[] package = [.. Enumerable.Range(0, 100_000).Select(i => (byte)i)];
        Publish("Rallazo-2.0.0.exe", package);
        var target = Directory.CreateTempSubdirectory("rd-download-").FullName;
        try
        {
            var good = new WindowsUpdateManifest("2.0.0", "stable", "Rallazo-2.0.0.exe",
                Convert.ToHexString(SHA256.HashData(package)), package.Length);
            var (status, file) = await Client().DownloadAsync(good, target, "Rallazo.exe", CancellationToken.None);
            Assert.Equal(DownloadStatus.Verified, status);
            // Path is still used after Dispose, to read the downloaded copy back and then delete
            // it before the second download.
            file!.Dispose();
            Assert.Equal(package, File.ReadAllBytes(file.Path));
            File.Delete(file.Path);

            // Same file and length, but the expected hash is that of a single byte, so the
            // downloaded package must fail verification.
            var bad = good with { Sha256 = Convert.ToHexString(SHA256.HashData([1])) };
            (status, file) = await Client().DownloadAsync(bad, target, "Rallazo.exe", CancellationToken.None);
            Assert.Equal(DownloadStatus.HashMismatch, status);
            Assert.Null(file);
            Assert.Empty(Directory.GetFiles(target));                       // nothing staged is left
        }
        finally { Directory.Delete(target, true); }
    }
}
