/*
 * Exercises the session rules with fixed times: RestartPolicy and RestartCoordinator decide
 * whether a remote restart may run, ReconnectCall and RestartWatch pace a viewer's redials,
 * HostSessionAdmission caps sessions, HandoffAllowList lets handed-off devices back in during a
 * lock, and PrivacyHub decides which session owns the privacy screen. The rules that depend on
 * time take it as an argument, so the tests step time by adding to T0 rather than waiting. The
 * privacy tests use a screen that settles each ask only when the test tells it to, so the hub can
 * be watched while an ask is still open.
 */
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Tests.Session;

/// <summary>The host's restart, privacy, admission and handoff rules and the viewer's reconnect rules.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// A fixed UTC start; every time in these tests is an offset from it.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every condition is set for an allowed restart, and each refusal case below flips a single
    /// field.
    /// </summary>
    private static readonly RestartGateInput Ready = new(
        V2: true, Authenticated: true, Stopping: false, Credential: AuthCredential.Persistent,
        IsOwnLocalConnection: true, RemoteRestartEnabled: true, ElevationRunning: true,
        MachinePrimed: true, ServiceUpToDate: true, HasShutdownPrivilege: true,
        PackagedApp: false, LockScreenCredentialPresent: false);

    /// <summary>
    /// Wraps DenyReason, which takes the input by ref, with defaults under which Ready is allowed;
    /// open = false is how the tests ask for busy.
    /// </summary>
    private static string? Deny(RestartGateInput g, bool privacy = false, bool open = true, string mode = RestartPolicy.DefaultMode)
        => RestartPolicy.DenyReason(ref g, privacy, open, mode);

    private static bool Offer(RestartGateInput g) => RestartPolicy.CanOffer(ref g);

    [Fact]
    public void Restart_policy_allows_only_a_ready_persistent_session_and_names_each_refusal()
    {
        // When IsOwnLocalConnection is false, elevation, priming and an up-to-date service are not
        // required, but a lock-screen credential is.
        var agent = Ready with
        {
            IsOwnLocalConnection = false, ElevationRunning = false, MachinePrimed = false,
            ServiceUpToDate = false, LockScreenCredentialPresent = true,
        };
        Assert.Null(Deny(Ready));
        Assert.True(Offer(Ready));
        Assert.Null(Deny(agent));
        // Each case fails one requirement and still gets not-allowed with privacy on, the gate
        // closed and an unsupported mode, so not-allowed takes precedence over every other reason.
        foreach (var g in new[]
        {
            Ready with { RemoteRestartEnabled = false }, Ready with { V2 = false },
            Ready with { Authenticated = false }, Ready with { Stopping = true },
            Ready with { Credential = AuthCredential.SessionPassword }, Ready with { PackagedApp = true },
            Ready with { ElevationRunning = false }, Ready with { MachinePrimed = false },
            Ready with { ServiceUpToDate = false }, agent with { LockScreenCredentialPresent = false },
        })
        {
            Assert.Equal("not-allowed", Deny(g, privacy: true, open: false, mode: "shutdown"));
            Assert.False(Offer(g));
        }
        // With the requirements met, an unsupported mode takes precedence over privacy, and
        // privacy over a closed gate (busy).
        Assert.Equal("unsupported", Deny(Ready, privacy: true, mode: "shutdown"));
        Assert.Equal("privacy", Deny(Ready, privacy: true, open: false));
        Assert.Equal("busy", Deny(Ready, open: false));
        var noPrivilege = Ready with { HasShutdownPrivilege = false };
        // A missing shutdown privilege is reported as failed, and CanOffer also refuses it.
        Assert.Equal("failed", Deny(noPrivilege));
        Assert.False(Offer(noPrivilege));
    }

    [Fact]
    public void Restart_coordinator_holds_one_request_and_pauses_a_minute_after_each()
    {
        var c = new RestartCoordinator();
        string? deny = null;
        Assert.True(c.GateOpen(T0));
        // TryBegin leaves deny untouched when it accepts, so the caller sets it to null before
        // each call.
        c.TryBegin(T0, ref deny);
        Assert.Null(deny);
        // While a request is held, the gate stays closed however much time passes, and a second
        // TryBegin gets busy.
        Assert.False(c.GateOpen(T0.AddMinutes(5)));
        c.TryBegin(T0.AddMinutes(5), ref deny);
        Assert.Equal("busy", deny);

        c.Cancel("local");
        // Cancel takes no time argument; with the request begun at T0, the gate is still closed at
        // 59 s and opens at one minute.
        Assert.False(c.GateOpen(T0.AddSeconds(59)));
        Assert.True(c.GateOpen(T0.AddMinutes(1)));
        deny = null;
        c.TryBegin(T0.AddMinutes(1), ref deny);
        Assert.Null(deny);
        // Complete also closes the gate for a minute from the request's start at T0 + 1 min, so it
        // is open again at T0 + 2 min.
        c.Complete();
        Assert.True(c.GateOpen(T0.AddMinutes(2)));
    }

    [Fact]
    public void Reconnect_turns_are_capped_per_window_and_a_call_gives_up_after_five_misses()
    {
        // turn holds the attempt count and the start of its two-minute window.
        var call = new ReconnectCall();
        (int Attempts, DateTime WindowStartUtc) turn = (0, T0);
        // Ten turns fit in one window.
        for (var i = 0; i < 10; i++) Assert.Equal(ReconnectStep.Proceed, call.BeginTurn(ref turn, T0.AddSeconds(i)));
        // The eleventh at 119 s gives up; the one at 120 s opens a new window with a count of 1.
        Assert.Equal(ReconnectStep.GiveUp, call.BeginTurn(ref turn, T0.AddSeconds(119)));
        Assert.Equal(ReconnectStep.Proceed, call.BeginTurn(ref turn, T0.AddMinutes(2)));
        Assert.Equal((1, T0.AddMinutes(2)), turn);

        // Busy, silent and failed turns count together; each pauses longer, silence waits longer.
        Assert.Equal(TimeSpan.FromSeconds(5), call.WaitLimit);
        // The pause is 2 s times the misses so far (2, 4, 6, 8), and the fifth miss gives up after
        // 10 s.
        Assert.Equal((ReconnectStep.Proceed, TimeSpan.FromSeconds(2)), call.EndTurn(HostReply.NoAnswer));
        Assert.Equal((ReconnectStep.Proceed, TimeSpan.FromSeconds(4)), call.EndTurn(HostReply.Busy));
        // After these turns WaitLimit has doubled from 5 s to 10 s.
        Assert.Equal(TimeSpan.FromSeconds(10), call.WaitLimit);
        Assert.Equal((ReconnectStep.Proceed, TimeSpan.FromSeconds(6)), call.FailTurn());
        Assert.Equal((ReconnectStep.Proceed, TimeSpan.FromSeconds(8)), call.EndTurn(HostReply.NoAnswer));
        Assert.Equal((ReconnectStep.GiveUp, TimeSpan.FromSeconds(10)), call.EndTurn(HostReply.NoAnswer));
        call.EndTurn(HostReply.NoAnswer);
        Assert.Equal(TimeSpan.FromSeconds(20), call.WaitLimit);
        // Replaced proceeds with no pause and sets the wait limit back to 5 s.
        Assert.Equal((ReconnectStep.Proceed, TimeSpan.Zero), call.EndTurn(HostReply.Replaced));
        Assert.Equal(TimeSpan.FromSeconds(5), call.WaitLimit);

        // The restart wait keeps the call and its pause, or starts afresh at the usual poll.
        var (next, delay) = RestartPolicy.AfterWaitTurn(call, HostReply.Busy);
        Assert.Same(call, next);
        Assert.Equal(TimeSpan.FromSeconds(2), delay);
        for (var i = 0; i < 3; i++) RestartPolicy.AfterWaitTurn(call, HostReply.NoAnswer);
        (next, delay) = RestartPolicy.AfterWaitTurn(call, HostReply.NoAnswer);
        Assert.NotSame(call, next);
        Assert.Null(delay);
    }

    [Fact]
    public void Restart_watch_waits_for_presence_five_minutes_from_its_last_renewal()
    {
        // The watch times out five minutes after it is built or last renewed.
        var w = new RestartWatch(T0);
        // Before the deadline, absence means Wait and presence means Reconnect.
        Assert.Equal(RestartWaitStep.Wait, w.Next(false, T0.AddMinutes(1)));
        Assert.Equal(RestartWaitStep.Reconnect, w.Next(true, T0.AddMinutes(1)));
        // At exactly five minutes the watch is no longer armed, and even presence gives TimedOut.
        Assert.False(w.IsArmed(T0.AddMinutes(5)));
        Assert.Equal(RestartWaitStep.TimedOut, w.Next(true, T0.AddMinutes(5)));

        // Renewing at 4 min moves the deadline to 9 min, so 8 min is still Wait.
        w.Renew(T0.AddMinutes(4));
        Assert.Equal(RestartWaitStep.Wait, w.Next(false, T0.AddMinutes(8)));
        // Disarm ends the watch at once, whatever the time.
        w.Disarm();
        Assert.False(w.IsArmed(T0.AddMinutes(8)));
        Assert.Equal(RestartWaitStep.TimedOut, w.Next(true, T0.AddMinutes(8)));
    }

    [Fact]
    public void Reconnect_policy_refuses_while_the_lock_screen_serves_and_stops_waiting_for_a_silent_host()
    {
        // An incoming session is refused with both flags set, but not when the second flag is
        // false.
        Assert.True(ReconnectPolicy.ShouldRefuseIncoming(true, true));
        Assert.False(ReconnectPolicy.ShouldRefuseIncoming(true, false));
        var limit = TimeSpan.FromSeconds(5);
        // Reaching the limit exactly counts as being ignored, and the second flag alone counts as
        // being ignored at once; with the first flag true, neither counts.
        Assert.False(ReconnectPolicy.HostIgnoredUs(false, false, TimeSpan.FromSeconds(4.8), limit));
        Assert.True(ReconnectPolicy.HostIgnoredUs(false, false, limit, limit));
        Assert.True(ReconnectPolicy.HostIgnoredUs(false, true, TimeSpan.Zero, limit));
        Assert.False(ReconnectPolicy.HostIgnoredUs(true, true, limit, limit));
    }

    [Fact]
    public void Admission_counts_authenticated_and_pending_sessions_apart_and_skips_stopping_ones()
    {
        (bool, bool) auth = (true, false), pending = (false, false), stopping = (true, true);
        // Each pair is (authenticated, stopping). Stopping sessions are skipped, and authenticated
        // and pending sessions are compared with their own limits, so a full count of either
        // blocks admission.
        Assert.True(HostSessionAdmission.CanAdmit([auth, pending, stopping, (false, true)], 2, 2));
        Assert.False(HostSessionAdmission.CanAdmit([auth, auth], 2, 2));
        Assert.False(HostSessionAdmission.CanAdmit([pending, pending], 2, 2));
        // Over means strictly more than the limit: two authenticated with a limit of 2 is not
        // over, but three is.
        Assert.False(HostSessionAdmission.AuthenticatedOverLimit([auth, auth, stopping, pending], 2));
        Assert.True(HostSessionAdmission.AuthenticatedOverLimit([auth, auth, auth], 2));
    }

    [Fact]
    public void Handoff_list_answers_busy_only_to_devices_handed_off_in_this_lock_for_two_minutes()
    {
        // Gate counts its calls to show when TryAdmitBusy asks the extra check.
        var list = new HandoffAllowList();
        var asked = 0;
        bool Gate() { asked++; return true; }
        // A device added while the screen is not locked is not admitted.
        list.Add("111", T0);
        Assert.False(list.TryAdmitBusy("111", T0, Gate));

        // After OnLocked, a null id is ignored and an unlisted device is refused without asking
        // the gate.
        list.OnLocked(T0);
        list.Add("111", T0);
        list.Add(null, T0);
        Assert.False(list.TryAdmitBusy("222", T0, Gate));
        Assert.Equal(0, asked);
        // Admission lasts less than two minutes from Add: 119 s passes and 2 min does not, and a
        // gate that answers false refuses a listed device.
        Assert.True(list.TryAdmitBusy("111", T0.AddSeconds(119), Gate));
        Assert.False(list.TryAdmitBusy("111", T0, () => false));
        Assert.False(list.TryAdmitBusy("111", T0.AddMinutes(2), Gate));

        list.Add("111", T0);
        // After OnUnlocked, a device added just before is refused again.
        list.OnUnlocked(T0);
        Assert.False(list.TryAdmitBusy("111", T0, Gate));
    }

    /// <summary>Answers each ask when told; a cancelled ask reads as the dialog closing.</summary>
    private sealed class FakeScreen : IPrivacyScreen
    {
        /// <summary>
        /// Asks that are still pending, oldest first.
        /// </summary>
        private readonly Queue<TaskCompletionSource<PrivacyReason>> _asks = new();
        public int Hides;
        public event Action<PrivacyReason>? Ended;

        public Task<PrivacyReason> ShowAsync(string peerDeviceId, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps the hub's code from running inside Answer's
            // lock or inside the cancellation callback.
            var tcs = new TaskCompletionSource<PrivacyReason>(TaskCreationOptions.RunContinuationsAsynchronously);
            // When the token is cancelled the ask ends as Rejected; a cancel that comes after
            // Answer changes nothing, because TrySetResult then returns false.
            ct.Register(() => tcs.TrySetResult(PrivacyReason.Rejected));
            lock (_asks) _asks.Enqueue(tcs);
            return tcs.Task;
        }

        public void Answer(PrivacyReason r)
        {
            // Skips asks that cancellation has already settled, so Answer reaches the oldest one
            // still open.
            lock (_asks) while (!_asks.Dequeue().TrySetResult(r)) { }
        }

        /// <summary>
        /// Counts Hide calls; the tests read this count to see when the blackout goes away.
        /// </summary>
        public void Hide() => Interlocked.Increment(ref Hides);
        /// <summary>
        /// Raises Ended as the screen does when the blackout ends by itself, for example on the
        /// hotkey.
        /// </summary>
        public void End(PrivacyReason r) => Ended?.Invoke(r);
        public void Dispose() { }
    }

    /// <summary>
    /// Starts an ask, answers it with None, and returns the state the hub reports for it.
    /// </summary>
    private static async Task<PrivacyState> TurnOn(PrivacyHub hub, FakeScreen screen, object owner, Action<PrivacyState> heard)
    {
        var ask = hub.RequestAsync(owner, "123456789", heard);
        screen.Answer(PrivacyReason.None);
        return await ask;
    }

    private static readonly PrivacyState On = new(true, PrivacyReason.None);
    private static PrivacyState Off(PrivacyReason r) => new(false, r);

    [Fact]
    public async Task Privacy_hub_hands_ownership_over_releases_it_and_refuses_a_rejected_session()
    {
        var screen = new FakeScreen();
        using var hub = new PrivacyHub(screen);
        object a = new(), b = new(), c = new();
        var heardA = new List<PrivacyState>();
        var heardB = new List<PrivacyState>();

        Assert.Equal(On, await TurnOn(hub, screen, a, heardA.Add));
        Assert.Same(a, hub.Ownership.Owner);
        // The owner asking again gets On straight away; no new ask reaches the screen, since
        // nothing answers one here.
        Assert.Equal(On, await hub.RequestAsync(a, "1", heardA.Add));

        // c's ask is rejected on screen, after which the hub refuses c by policy without asking,
        // and a stays the owner.
        var askC = hub.RequestAsync(c, "3", _ => { });
        screen.Answer(PrivacyReason.Rejected);
        Assert.Equal(Off(PrivacyReason.Rejected), await askC);
        Assert.Equal(Off(PrivacyReason.RefusedByPolicy), await hub.RequestAsync(c, "3", _ => { }));
        Assert.Same(a, hub.Ownership.Owner);

        // When b takes over, a hears through its own callback that it was displaced.
        Assert.Equal(On, await TurnOn(hub, screen, b, heardB.Add));
        Assert.Same(b, hub.Ownership.Owner);
        Assert.Equal(new[] { Off(PrivacyReason.Displaced) }, heardA);

        // Releasing a non-owner hides nothing; releasing the owner hides once and clears the
        // owner, and b hears nothing about its own release.
        hub.Release(a);
        Assert.Equal(0, screen.Hides);
        hub.Release(b);
        Assert.Equal(1, screen.Hides);
        Assert.Null(hub.Ownership.Owner);
        Assert.Empty(heardB);
    }

    [Fact]
    public async Task Privacy_hub_ends_on_the_hotkey_and_on_lock_and_defers_hiding_while_another_asks()
    {
        var screen = new FakeScreen();
        using var hub = new PrivacyHub(screen);
        object a = new(), b = new(), c = new(), d = new();
        var heard = new List<PrivacyState>();

        await TurnOn(hub, screen, a, heard.Add);
        // The screen ending by itself tells the owner Cancelled and clears ownership without
        // calling Hide.
        screen.End(PrivacyReason.Cancelled);
        Assert.Equal(new[] { Off(PrivacyReason.Cancelled) }, heard);
        Assert.Null(hub.Ownership.Owner);
        Assert.Equal(0, screen.Hides);

        await TurnOn(hub, screen, a, heard.Add);
        var askB = hub.RequestAsync(b, "2", _ => { });
        // A lock ends both the owner and the pending ask with Locked, and hides once.
        hub.OnScreenLocked();
        Assert.Equal(Off(PrivacyReason.Locked), await askB);
        Assert.Equal(Off(PrivacyReason.Locked), heard[^1]);
        Assert.Equal(1, screen.Hides);

        // The blackout stays while c's ask is open, and goes when it is refused.
        await TurnOn(hub, screen, a, heard.Add);
        var askC = hub.RequestAsync(c, "3", _ => { });
        // Releasing a while c's ask is open does not hide yet; the failed answer then refuses c
        // and hides.
        hub.Release(a);
        Assert.Equal(1, screen.Hides);
        screen.Answer(PrivacyReason.CurtainOpenFailed);
        Assert.Equal(Off(PrivacyReason.CurtainOpenFailed), await askC);
        Assert.Equal(2, screen.Hides);

        var askD = hub.RequestAsync(d, "4", _ => { });
        // Releasing a session whose ask is still unanswered ends that ask with EndedByYou.
        hub.Release(d);
        Assert.Equal(Off(PrivacyReason.EndedByYou), await askD);
        Assert.Null(hub.Ownership.Owner);
    }
}
