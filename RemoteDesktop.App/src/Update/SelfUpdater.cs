/*
 * Drives self-update for a non-packaged executable. CheckAsync applies the policy gate, fetches
 * the channel manifest, verifies its signature against trusted keys minus revoked ones, and
 * screens out versions that failed before. An offered manifest goes to DownloadAsync, which stages
 * a verified file beside the exe, and then to TryApply, which swaps it in. The static members
 * handle the next process: FinishIfRequested parses handshake arguments at startup into _pending,
 * which SignalStarted and OnConnected then use. Failures are logged and turned into Nothing, null
 * or Failed; cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Update;
using RemoteDesktop.Windows.Update;

namespace RemoteDesktop.App.Update;

internal sealed record UpdateCheckResult(
    UpdateCheckKind Kind, WindowsUpdateManifest? Manifest = null,
    ManifestCheck? Rejected = null);

/// <summary>
/// Disposing deletes the staged file. This is the cleanup path when a download is not applied.
/// </summary>
internal sealed class StagedUpdate : IDisposable
{
    public WindowsUpdateManifest Manifest { get; }
    internal StagedFile File { get; }

    internal StagedUpdate(WindowsUpdateManifest m, StagedFile f) { Manifest = m; File = f; }
    public void Dispose() => File.DisposeAndDelete();
}

internal sealed class SelfUpdater(
    HttpClient http,
    string serverBaseUrl,
    string exePath,
    string currentVersion,
    Func<AppSettings> getSettings,
    Action<AppSettings> saveSettings,
    Action<string> log,
    bool isPackaged,
    bool isElevated,
    IReadOnlyDictionary<int, byte[]>? trusted = null)
{
    /// <summary>
    /// Callers may inject keys; otherwise the built-in UpdateTrust set is used.
    /// </summary>
    private readonly IReadOnlyDictionary<int, byte[]> _trusted = trusted ?? UpdateTrust.Keys;
    /// <summary>
    /// Holds the version that failed to apply in this instance only. It is not persisted, so that
    /// version may be offered again after a restart.
    /// </summary>
    private string? _applyFailedVersion;

    /// <summary>
    /// Probes by creating and deleting a staged file in the exe folder. Any exception counts as not
    /// writable.
    /// </summary>
    private bool ExeFolderWritable()
    {
        try
        {
            StagedFile.CreateNew(Path.GetDirectoryName(exePath)!,
                Path.GetFileName(exePath)).DisposeAndDelete();
            return true;
        }
        catch (Exception) { return false; }
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            var s = getSettings();
            // A channel value outside the enum falls back to Stable.
            var channel = Enum.IsDefined(s.UpdateChannel) ? s.UpdateChannel : UpdateChannel.Stable;

            bool installer = channel != UpdateChannel.Off;
            // The disk probe runs only when updates are on and the app is neither packaged nor
            // elevated.
            bool writable = installer && !isPackaged && !isElevated && ExeFolderWritable();

            // NotOwnedHere and Blocked both yield Nothing, and Engine yields LegacyFallback. Any
            // other gate continues to the manifest fetch.
            switch (UpdatePolicy.Gate(channel, isPackaged, isElevated, writable))
            {
                case UpdateGate.NotOwnedHere:
                    return new UpdateCheckResult(UpdateCheckKind.Nothing);
                case UpdateGate.Blocked:
                    return new UpdateCheckResult(UpdateCheckKind.Nothing);
                case UpdateGate.Engine:
                    log("guncelleme: exe klasoru yazilamaz, eski akis");
                    return new UpdateCheckResult(UpdateCheckKind.LegacyFallback);
                default:
                    break;
            }

            string tag = UpdatePolicy.ChannelName(channel);
            var client = new UpdateClient(http, serverBaseUrl, "https://signal.example/indir/");

            var fetch = await client.FetchManifestAsync(tag, ct).ConfigureAwait(false);
            // A missing channel manifest switches to the legacy flow. Any other non-Ok fetch
            // simply yields Nothing.
            if (fetch.Status == ManifestFetchStatus.NotFound)
            {
                log("guncelleme: kanal manifesti yok, eski akis");
                return new UpdateCheckResult(UpdateCheckKind.LegacyFallback);
            }
            if (fetch.Status != ManifestFetchStatus.Ok)
            {
                log("guncelleme: manifest alinamadi");
                return new UpdateCheckResult(UpdateCheckKind.Nothing);
            }

            var revokedKeys = new System.Collections.Generic.HashSet<int>(
                s.RevokedUpdateKeys ?? Array.Empty<int>());
            int[] revocationObservations;
            var verdict = UpdateVerifier.Verify(
                fetch.Manifest, fetch.Signature, tag, currentVersion, revokedKeys, _trusted,
                out var m, out revocationObservations);

            // Revocations are saved before the verdict is checked, so they persist even when the
            // manifest is rejected. Settings are re-read so the save builds on current values; [3]
            // merged with [5, 3] becomes [3, 5].
            if (revocationObservations.Length > 0)
            {
                var latest = getSettings();
                saveSettings(latest with
                {
                    RevokedUpdateKeys = (latest.RevokedUpdateKeys ?? Array.Empty<int>())
                        .Concat(revocationObservations).Distinct().OrderBy(x => x).ToArray(),
                });
                log($"guncelleme: {revocationObservations.Length} anahtar iptal edildi");
            }

            if (verdict != ManifestCheck.Ok)
            {
                log("guncelleme: manifest reddedildi: " + verdict);
                return new UpdateCheckResult(UpdateCheckKind.Nothing, Rejected: verdict);
            }

            // The null-forgiving operator relies on Verify having returned Ok. IsOfferable checks
            // the version persisted by TryApply on Rearming.
            if (!UpdatePolicy.IsOfferable(m!.Version, s.FailedUpdateVersion))
            {
                log("guncelleme: bu surum daha once baslatilamadi, onerilmiyor");
                return new UpdateCheckResult(UpdateCheckKind.Nothing);
            }

            if (_applyFailedVersion == m.Version)
            {
                log("guncelleme: bu surum bu oturumda uygulanamadi, yeniden indirilmiyor");
                return new UpdateCheckResult(UpdateCheckKind.Nothing);
            }

            return new UpdateCheckResult(UpdateCheckKind.Offer, m);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            log("guncelleme: kontrol hatasi " + e.GetType().Name);
            return new UpdateCheckResult(UpdateCheckKind.Nothing);
        }
    }

    public async Task<StagedUpdate?> DownloadAsync(WindowsUpdateManifest manifest, CancellationToken ct)
    {
        try
        {
            var client = new UpdateClient(http, serverBaseUrl, "https://signal.example/indir/");
            var (status, file) = await client.DownloadAsync(
                manifest, Path.GetDirectoryName(exePath)!, Path.GetFileName(exePath), ct)
                .ConfigureAwait(false);
            log("guncelleme: indirme " + status);
            // Any status other than Verified, or a missing file, yields null and nothing is
            // staged.
            return status == DownloadStatus.Verified && file is not null
                ? new StagedUpdate(manifest, file)
                : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }

    public SwapOutcome TryApply(StagedUpdate staged)
    {
        try
        {
            var swap = new UpdateSwap(exePath, UpdateSwap.StartProcess,
                TimeSpan.FromSeconds(60), log);
            var outcome = swap.Apply(staged.File, currentVersion);
            staged.File.Dispose();
            // Rearming persists the version in settings, so it outlives the process. Failed only
            // blocks re-download for this instance.
            if (outcome == SwapOutcome.Rearming)
            {
                var current = getSettings();
                saveSettings(current with { FailedUpdateVersion = staged.Manifest.Version });
            }
            else if (outcome == SwapOutcome.Failed)
            {
                _applyFailedVersion = staged.Manifest.Version;
            }
            return outcome;
        }
        catch (Exception e)
        {
            // On exception the staged file is deleted and the version is marked failed for this
            // session.
            log("guncelleme: uygulama hatasi " + e.GetType().Name);
            _applyFailedVersion = staged.Manifest.Version;
            staged.File.DisposeAndDelete();
            return SwapOutcome.Failed;
        }
    }

    /// <summary>
    /// Must run at startup before SignalStarted or OnConnected, since both read _pending. All
    /// errors are swallowed.
    /// </summary>
    public static void FinishIfRequested(string[] args)
    {
        try
        {
            var myPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(myPath)) return;
            var dir = Path.GetDirectoryName(myPath)!;
            var name = Path.GetFileName(myPath);

            _pending = UpdateHandshake.ParseFinish(args, dir, name);
            if (_pending is null)
            {
                // With no finish request, leftovers are deleted in the background without
                // awaiting.
                _ = Task.Run(() => UpdateLeftovers.Delete(dir, name));
            }
        }
        catch (Exception) { }
    }

    private static FinishRequest? _pending;
    /// <summary>
    /// Shared with OnConnected, so only the first of the two calls fires Signal.
    /// </summary>
    private static int _signalled;

    public static void SignalStarted()
    {
        var p = _pending;
        // If _pending is null, the method returns before the flag is set.
        if (p is null || Interlocked.Exchange(ref _signalled, 1) != 0) return;
        _ = Task.Run(p.Signal);
    }

    /// <summary>
    /// Ensures the cleanup task starts at most once per process.
    /// </summary>
    private static int _cleaned;

    public static void OnConnected()
    {
        var p = _pending;
        if (p is not null && Interlocked.Exchange(ref _signalled, 1) == 0)
            _ = Task.Run(p.Signal);

        if (Interlocked.Exchange(ref _cleaned, 1) != 0) return;
        _ = Task.Run(() =>
        {
            try
            {
                // With a pending request the request does its own cleanup; otherwise leftover
                // files beside the exe are deleted.
                if (p is not null) p.Cleanup(30_000, true);
                else
                {
                    var myPath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(myPath))
                        UpdateLeftovers.Delete(Path.GetDirectoryName(myPath)!, Path.GetFileName(myPath), true);
                }
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// True when startup arguments carried a finish request.
    /// </summary>
    public static bool FinishPending => _pending is not null;
}
