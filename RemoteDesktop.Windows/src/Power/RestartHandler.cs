using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Agent;

namespace RemoteDesktop.Windows.Power;

/// <summary>The host's "remote restart" decision: gate → countdown → flush → initiate.
///
/// <para>Only one countdown is in flight at a time. A lock screen, user switch or viewer stop while it is
/// counting down cancels it through <see cref="Cancel"/>. Cancellation is checked again right before the
/// restart is initiated.</para></summary>
public sealed class RestartHandler : IRestartHandler
{
    private readonly Func<HostSession, RestartGateInput> _gate;
    private readonly Func<bool> _privacyOn;
    private readonly ISystemRestarter _restarter;
    private readonly ICountdownUi _ui;
    private readonly RestartCoordinator _coordinator;
    private readonly Func<DateTime> _clock;
    private readonly Action<string> _log;

    // The countdown's token source and its cancellation reason are shared between the caller thread
    // (`Cancel`) and the countdown task (`Run`). Both are read and written under `_cancelGate`.
    private CancellationTokenSource _cts;
    private readonly object _cancelGate = new object();
    /// <summary>
    /// Every new countdown resets this to "local", and Cancel may replace it. Run reports it only
    /// when the token itself fired.
    /// </summary>
    private string _cancelReason = "local";

    /// <summary>How long the "initiating" reply gets to reach the peer before the restart is started.</summary>
    public TimeSpan FlushDelay { get; set; } = ReconnectPolicy.HandoffFlushDelay;

    public RestartHandler(
        Func<HostSession, RestartGateInput> gate, Func<bool> privacyOn, ISystemRestarter restarter,
        ICountdownUi ui, Action<string> log, Func<DateTime> clock = null, RestartCoordinator coordinator = null)
    {
        _gate = gate; _privacyOn = privacyOn; _restarter = restarter; _ui = ui; _log = log;
        _clock = clock ?? (() => DateTime.UtcNow);
        _coordinator = coordinator ?? new RestartCoordinator();
    }

    /// <summary>The coordinator that tracks the single in-flight restart.</summary>
    public RestartCoordinator Coordinator => _coordinator;

    /// <summary>True when remote restart may be offered for this session. A failing gate means false.</summary>
    public bool CanOffer(HostSession session)
    {
        // An exception from the gate or from the policy counts as "not offerable", so a failing
        // gate never offers the option.
        try
        {
            var g = _gate(session);
            return RestartPolicy.CanOffer(ref g);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Cancels the running countdown, if there is one, and records why.</summary>
    public void Cancel(string reason)
    {
        lock (_cancelGate)
        {
            var cts = _cts;
            // With no countdown running the call does nothing, and the reason is not stored.
            if (cts == null) return;
            // The reason is stored before the token fires, under the same lock Run reads it with,
            // so Run never sees the cancellation without its reason.
            _cancelReason = reason;
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The countdown has already released this token, so there is nothing left to cancel.
            }
        }
    }

    public void Request(HostSession session, string mode, Action<RestartState, string, int> reply)
    {
        RestartGateInput gi;
        // A gate that throws declines with "failed" before any slot is claimed. A reply that
        // throws is swallowed as well.
        try { gi = _gate(session); }
        catch (Exception)
        {
            try { reply(RestartState.Declined, "failed", 0); } catch (Exception) { }
            return;
        }

        RequestFor(gi, session.PeerDeviceId, mode, reply);
    }

    /// <summary>The core of <see cref="Request"/>. The gate input is passed in explicitly, so this can be
    /// tested without a live <c>HostSession</c>.</summary>
    public void RequestFor(RestartGateInput input, string peerDeviceId, string mode,
        Action<RestartState, string, int> reply)
    {
        string peer;
        CancellationTokenSource cts;
        try
        {
            var now = _clock();
            var deny = RestartPolicy.DenyReason(ref input, _privacyOn(), _coordinator.GateOpen(now), mode);
            // Claim the single in-flight slot. A second request while one is running is declined.
            if (deny == null) _coordinator.TryBegin(now, ref deny);
            if (deny != null)
            {
                _log("restart reddedildi (" + deny + ")");
                reply(RestartState.Declined, deny, 0); return;
            }

            // The source is published under the lock before the countdown task starts, so a Cancel
            // from here on can reach it.
            cts = new CancellationTokenSource();
            lock (_cancelGate)
            {
                _cts = cts;
                _cancelReason = "local";
            }

            peer = Mask(peerDeviceId);
            _log("restart geri sayım başladı");
            // The 10 seconds reported here must match the seconds passed to the countdown UI in
            // Run.
            reply(RestartState.CountingDown, null, 10);

            // From here Run owns cts and always disposes it.
            _ = Task.Run(() => Run(peer, reply, cts));
        }
        catch (Exception)
        {
            // A failure must not leave the in-flight slot taken.
            try { _coordinator.Cancel("local"); } catch (Exception) { }
            try { reply(RestartState.Declined, "failed", 0); } catch (Exception) { }
        }
    }

    private void Run(string peer, Action<RestartState, string, int> reply, CancellationTokenSource cts)
    {
        try
        {
            CountdownResult r;
            string reason;
            try { r = _ui.Show(peer, 10, cts.Token); }
            catch (Exception) { r = CountdownResult.Failed; }
            // This is read after Show returns, so a Cancel made during the countdown has already
            // stored its reason.
            lock (_cancelGate) reason = _cancelReason;
            if (r == CountdownResult.Failed)
            {
                _coordinator.Cancel("local");
                _log("restart hata (geri sayım penceresi açılamadı)");
                reply(RestartState.Declined, "failed", 0);
                return;
            }
            // The token is checked too, because Show can return a non-cancelled result after the
            // token fired. A cancel from the countdown UI itself reports "local".
            if (r == CountdownResult.Cancelled || cts.IsCancellationRequested)
            {
                var why = cts.IsCancellationRequested ? reason : "local";
                _coordinator.Cancel(why);
                _log("restart iptal (" + why + ")");
                reply(RestartState.Cancelled, why, 0);
                return;
            }
            _log("restart başlatılıyor");
            reply(RestartState.Initiating, null, 0);

            // This returns early on cancellation, so a cancel during the flush does not wait out
            // FlushDelay.
            cts.Token.WaitHandle.WaitOne(FlushDelay);
            // A cancel that arrives while the confirmation is draining still wins.
            if (cts.IsCancellationRequested)
            {
                string raceReason;
                lock (_cancelGate) raceReason = _cancelReason;
                _coordinator.Cancel(raceReason);
                _log("restart iptal (" + raceReason + "; başlatma çağrısından önce)");
                reply(RestartState.Cancelled, raceReason, 0);
                return;
            }

            var code = _restarter.Initiate($"Rallazo: uzaktan yeniden başlatma (istemci {peer})");
            // The slot is released whether or not the restart call succeeded. A non-zero Win32
            // code is reported to the peer as a "failed" decline.
            _coordinator.Complete();
            if (code != 0) { _log($"restart hata (Win32 {code})"); reply(RestartState.Declined, "failed", 0); }
        }
        catch (Exception)
        {
            // An unexpected failure must not leave the in-flight request standing.
            try { _coordinator.Cancel("local"); } catch (Exception) { }
            try { reply(RestartState.Declined, "failed", 0); } catch (Exception) { }
        }
        finally
        {
            // The field is cleared only if it still holds this countdown's source. A newer request
            // can start as soon as Complete releases the slot.
            lock (_cancelGate) { if (ReferenceEquals(_cts, cts)) _cts = null; }
            // The source is disposed only after it is unpublished. A Cancel that picked it up
            // earlier is covered by its ObjectDisposedException catch.
            cts.Dispose();
        }
    }

    /// <summary>The peer identity as written to logs. Only the last three characters are kept, and ids
    /// shorter than six characters are masked completely.</summary>
    public static string Mask(string id) => id == null || id.Length < 6 ? "***" : "***" + id[^3..];
}
