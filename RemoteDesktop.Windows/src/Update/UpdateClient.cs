using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Windows.Update;

/// <summary>
/// Fetches a channel's signed manifest from the update server
/// (<c>{server}/api/update/{tag}/manifest.json</c> and <c>manifest.sig</c>) and downloads the package it
/// names. A relative package URL is resolved against <c>downloadPrefix</c>.
/// </summary>
public sealed class UpdateClient(HttpClient http, string serverBaseUrl, string downloadPrefix)
{
    public async Task<ManifestFetch> FetchManifestAsync(string channelTag, CancellationToken ct)
    {
        var folder = $"{serverBaseUrl.TrimEnd('/')}/api/update/{Uri.EscapeDataString(channelTag)}/";
        try
        {
            using var manifest = await http.GetAsync(folder + "manifest.json", ct).ConfigureAwait(false);
            // Only a missing manifest means "no channel here"; everything else is an error.
            if (manifest.StatusCode == HttpStatusCode.NotFound) return Fail(ManifestFetchStatus.NotFound);
            if (!manifest.IsSuccessStatusCode) return Fail(ManifestFetchStatus.Error);
            using var signature = await http.GetAsync(folder + "manifest.sig", ct).ConfigureAwait(false);
            if (!signature.IsSuccessStatusCode) return Fail(ManifestFetchStatus.Error);
            return new ManifestFetch(ManifestFetchStatus.Ok,
                await manifest.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
                await signature.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
        }
        catch (HttpRequestException) { return Fail(ManifestFetchStatus.Error); }
    }

    /// <summary>
    /// Downloads the package into a <see cref="StagedFile"/> beside the exe. The file is kept only
    /// when its size and SHA-256 match the manifest (<see cref="DownloadStatus.Verified"/>).
    /// </summary>
    public async Task<(DownloadStatus Status, StagedFile? File)> DownloadAsync(
        WindowsUpdateManifest manifest, string targetDirectory, string exeName, CancellationToken ct)
    {
        var staged = StagedFile.CreateNew(targetDirectory, exeName);
        try
        {
            var status = await DownloadToAsync(manifest, staged.Stream, ct).ConfigureAwait(false);
            if (status == DownloadStatus.Verified) return (status, staged);
            staged.DisposeAndDelete();
            return (status, null);
        }
        catch (Exception e)
        {
            staged.DisposeAndDelete();
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            return (DownloadStatus.Failed, null);
        }
    }

    private async Task<DownloadStatus> DownloadToAsync(WindowsUpdateManifest manifest, Stream target, CancellationToken ct)
    {
        var url = new Uri(new Uri(downloadPrefix), manifest.Url);
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return DownloadStatus.Failed;
        if (response.Content.Headers.ContentLength > manifest.Size) return DownloadStatus.TooLarge;

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Reading stops as soon as the package grows past the size the manifest promised.
            total += read;
            if (total > manifest.Size) return DownloadStatus.TooLarge;
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        await target.FlushAsync(ct).ConfigureAwait(false);
        var expected = Convert.FromHexString(manifest.Sha256);
        return total == manifest.Size && CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected)
            ? DownloadStatus.Verified
            : DownloadStatus.HashMismatch;
    }

    private static ManifestFetch Fail(ManifestFetchStatus status) => new(status, [], []);
}
