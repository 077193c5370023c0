using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Privacy;

/// <summary>
/// Windows gizlilik ekranı: izin ve onaydan sonra ekranı yerel kullanıcı için karartır ve yerel
/// girdiyi kilitler (<see cref="PrivacyCurtain"/>); uzak taraf yakalamada masaüstünü görmeye devam
/// eder. Karartma açılmadan önce yakalamada görünmediği denetlenir.
/// </summary>
public sealed class Win32PrivacyScreen : IPrivacyScreen
{
    /// <summary>Capture exclusion (WDA_EXCLUDEFROMCAPTURE) came with Windows 10 2004.</summary>
    private const int MinimumBuild = 19041;

    private readonly Func<bool> _privacyAllowed;
    private readonly Func<bool> _sessionLocked;
    private readonly Func<string, CancellationToken, Task<bool>> _askApproval;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private PrivacyCurtain? _curtain;

    /// <param name="privacyAllowed">Ayarlarda gizlilik moduna izin var mı.</param>
    /// <param name="sessionLocked">Windows oturumu kilitli mi.</param>
    /// <param name="askApproval">Yerel kullanıcıya sorar (bağlanan cihaz, iptal); true = onaylandı.</param>
    public Win32PrivacyScreen(Func<bool> privacyAllowed, Func<bool> sessionLocked,
        Func<string, CancellationToken, Task<bool>> askApproval, Action<string> log)
    {
        _privacyAllowed = privacyAllowed;
        _sessionLocked = sessionLocked;
        _askApproval = askApproval;
        _log = log;
    }

    public event Action<PrivacyReason>? Ended;

    public async Task<PrivacyReason> ShowAsync(string peerDeviceId, CancellationToken cancellationToken)
    {
        if (!_privacyAllowed()) return PrivacyReason.RefusedByPolicy;
        if (Environment.OSVersion.Version.Build < MinimumBuild) return PrivacyReason.Unsupported;
        if (_sessionLocked()) return PrivacyReason.Locked;
        if (!await _askApproval(peerDeviceId, cancellationToken).ConfigureAwait(false)) return PrivacyReason.Rejected;
        cancellationToken.ThrowIfCancellationRequested();
        // The screen may have locked while the question was open.
        if (_sessionLocked()) return PrivacyReason.Locked;

        var curtain = new PrivacyCurtain(PrivacyOverlayText.Build(peerDeviceId), OnCurtainEnded, _log);
        if (!await curtain.OpenAsync().ConfigureAwait(false))
        {
            curtain.Close();
            _log("gizlilik: karartma açılamadı");
            return PrivacyReason.CurtainOpenFailed;
        }

        // A short wait lets the compositor show the windows before the check grabs the screen.
        using (var check = new SelfCheckSession(TimeSpan.FromSeconds(3)))
        {
            _ = Task.Delay(300).ContinueWith(_ => check.Submit(curtain.CheckCapture()), TaskScheduler.Default);
            var seen = await check.Result.ConfigureAwait(false);
            if (seen == SelfCheckResult.Closed)
            {
                // The capture would show the blackout instead of the desktop.
                curtain.Close();
                _log("gizlilik: karartma yakalamada görünüyor, açılmadı");
                return PrivacyReason.CurtainOpenFailed;
            }
            if (seen == SelfCheckResult.Inconclusive) _log("gizlilik: yakalama denetimi belirsiz");
        }

        // A new blackout (e.g. for another peer) replaces the old one without a gap.
        PrivacyCurtain? previous;
        lock (_lock)
        {
            previous = _curtain;
            _curtain = curtain;
        }
        previous?.Close();
        return PrivacyReason.None;
    }

    public void Hide()
    {
        PrivacyCurtain? curtain;
        lock (_lock)
        {
            curtain = _curtain;
            _curtain = null;
        }
        curtain?.Close();
    }

    public void Dispose() => Hide();

    private void OnCurtainEnded(PrivacyCurtain curtain, PrivacyReason reason)
    {
        lock (_lock)
        {
            // A curtain already replaced or hidden ends silently.
            if (!ReferenceEquals(_curtain, curtain)) return;
            _curtain = null;
        }
        curtain.Close();
        _log("gizlilik: karartma bitti (" + reason + ")");
        Ended?.Invoke(reason);
    }
}
