/*
 * Drives RestartHandler with a fake restarter that returns a chosen code and a fake countdown that
 * returns a chosen result, and collects every state reply into a blocking queue. Handler builds an
 * instance whose gate always returns Allowed, Request asks for a restart on behalf of peer
 * "123456789", and Next waits for the next reply, so replies are checked in the order they were
 * sent. The tests follow countdown results, cancellation, the privacy refusal and a failing
 * restart call through to the reported state.
 */
using System.Collections.Concurrent;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Power;

namespace RemoteDesktop.Tests.Windows;

/// <summary>The host's remote-restart decisions, with a restarter and a countdown of the test's own.</summary>
public sealed class RestartHandlerTests
{
    /// <summary>
    /// Records every comment passed to Initiate and returns the code given at construction; the
    /// tests use 0 for success and 5 as a failing code.
    /// </summary>
    private sealed class Restarter(int code) : ISystemRestarter
    {
        public readonly List<string> Comments = [];
        public int Initiate(string comment) { Comments.Add(comment); return code; }
    }

    /// <summary>
    /// Counts Show calls with Interlocked because the handler may call it from another thread, then
    /// lets the test's delegate choose the result and passes the cancel token through to it.
    /// </summary>
    private sealed class Countdown(Func<CancellationToken, CountdownResult> show) : ICountdownUi
    {
        public int Shown;
        public CountdownResult Show(string maskedPeer, int seconds, CancellationToken cancel)
        {
            Interlocked.Increment(ref Shown);
            return show(cancel);
        }
    }

    /// <summary>
    /// Gate input that the tests expect to let a request through, since every test that passes it
    /// through the gate reaches CountingDown.
    /// </summary>
    private static readonly RestartGateInput Allowed = new(
        V2: true, Authenticated: true, Stopping: false, Credential: AuthCredential.Persistent,
        IsOwnLocalConnection: false, RemoteRestartEnabled: true, ElevationRunning: false,
        MachinePrimed: false, ServiceUpToDate: false, HasShutdownPrivilege: true,
        PackagedApp: false, LockScreenCredentialPresent: true);

    /// <summary>
    /// Lets the test thread wait for replies that the handler sends from its own threads.
    /// </summary>
    private readonly BlockingCollection<(RestartState State, string? Reason)> _replies = new();

    private RestartHandler Handler(Restarter restarter, Countdown countdown, bool privacyOn = false) =>
        new(_ => Allowed, () => privacyOn, restarter, countdown, _ => { }) { FlushDelay = TimeSpan.Zero };

    private void Request(RestartHandler handler) =>
        handler.RequestFor(Allowed, "123456789", "restart", (s, r, _) => _replies.Add((s, r)));

    private (RestartState, string?) Next() =>
        _replies.TryTake(out var reply, TimeSpan.FromSeconds(10)) ? reply : throw new TimeoutException();

    [Fact]
    public void A_finished_countdown_restarts_once_and_a_second_request_is_busy()
    {
        var restarter = new Restarter(0);
        var handler = Handler(restarter, new Countdown(_ => CountdownResult.Restart));
        Request(handler);
        Assert.Equal((RestartState.CountingDown, null), Next());
        Assert.Equal((RestartState.Initiating, null), Next());
        // Initiate can run after the Initiating reply has been sent, so the test waits up to ten
        // seconds for the comment before checking that only the last three digits of the peer
        // show.
        SpinWait.SpinUntil(() => restarter.Comments.Count > 0, 10_000);
        Assert.Contains("***789", Assert.Single(restarter.Comments));     // the peer is masked

        // The handler has already started a restart, so a second request on it is declined as
        // "busy".
        Request(handler);
        Assert.Equal((RestartState.Declined, "busy"), Next());
    }

    [Fact]
    public void Cancels_and_failures_decline_without_restarting()
    {
        var restarter = new Restarter(0);
        // The host's session locks during the countdown.
        var waiting = new Countdown(ct => { ct.WaitHandle.WaitOne(); return CountdownResult.Restart; });
        var handler = Handler(restarter, waiting);
        Request(handler);
        Assert.Equal((RestartState.CountingDown, null), Next());
        handler.Cancel("session");
        Assert.Equal((RestartState.Cancelled, "session"), Next());

        // A countdown cancelled locally reports "local", and a failed countdown is declined as
        // "failed".
        Request(Handler(restarter, new Countdown(_ => CountdownResult.Cancelled)));
        Assert.Equal((RestartState.CountingDown, null), Next());
        Assert.Equal((RestartState.Cancelled, "local"), Next());

        Request(Handler(restarter, new Countdown(_ => CountdownResult.Failed)));
        Assert.Equal((RestartState.CountingDown, null), Next());
        Assert.Equal((RestartState.Declined, "failed"), Next());

        var notShown = new Countdown(_ => CountdownResult.Restart);
        // With privacy on, the request is declined before any countdown is shown.
        Request(Handler(restarter, notShown, privacyOn: true));
        Assert.Equal((RestartState.Declined, "privacy"), Next());
        Assert.Equal(0, notShown.Shown);
        // The restarter is shared by all the handlers above, so an empty list shows that none of
        // them restarted.
        Assert.Empty(restarter.Comments);

        // A Win32 error from the restart call reaches the viewer as "failed".
        Request(Handler(new Restarter(5), new Countdown(_ => CountdownResult.Restart)));
        Assert.Equal((RestartState.CountingDown, null), Next());
        // Initiating is still reported before the failing code is known, so the failure arrives as
        // a third reply.
        Assert.Equal((RestartState.Initiating, null), Next());
        Assert.Equal((RestartState.Declined, "failed"), Next());
    }
}
