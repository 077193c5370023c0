using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Session;

/// <summary>Whether a remote restart may go ahead, and how the viewer waits for the host to return.</summary>
public static class RestartPolicy
{
    /// <summary>The only restart mode a viewer may ask for: a plain restart.</summary>
    public const string DefaultMode = "restart";

    /// <summary>Pause between presence polls while the viewer waits for a restarting host.</summary>
    public static TimeSpan PresencePollInterval { get; } = TimeSpan.FromSeconds(5);

    /// <summary>True when the restart may be offered: <see cref="Allowed"/> and the shutdown privilege is held.</summary>
    public static bool CanOffer(ref RestartGateInput input) => Allowed(ref input) && input.HasShutdownPrivilege;

    /// <summary>Null when the request may go ahead; else the reason the viewer is told:
    /// "not-allowed", "unsupported" (mode), "privacy" (privacy mode is on), "busy" (a request
    /// within the last minute) or "failed" (no shutdown privilege).</summary>
    public static string? DenyReason(ref RestartGateInput input, bool privacyOn, bool gateOpen, string mode)
    {
        if (!Allowed(ref input)) return "not-allowed";
        if (mode != DefaultMode) return "unsupported";
        if (privacyOn) return "privacy";
        if (!gateOpen) return "busy";
        return input.HasShutdownPrivilege ? null : "failed";
    }

    /// <summary>
    /// After a reconnect turn of the restart wait that the host did not take: the same call with its
    /// pause, or, when the call gives up, a fresh call and no pause (the wait polls presence as usual;
    /// the restart watch bounds it).
    /// </summary>
    public static (ReconnectCall Next, TimeSpan? Delay) AfterWaitTurn(ReconnectCall call, HostReply reply)
    {
        var (step, delay) = call.EndTurn(reply);
        return step == ReconnectStep.GiveUp ? (new ReconnectCall(), null) : (call, delay);
    }

    /// <summary>
    /// The setting is on and the session is a live, authenticated V2 one signed in with the persistent
    /// password (the session password is new after a restart). The desktop program also needs the
    /// lock-screen service running, primed and up to date, since only it answers after the restart;
    /// the lock-screen agent needs its credentials. A packaged app cannot restart the machine.
    /// </summary>
    private static bool Allowed(ref RestartGateInput i) =>
        i.RemoteRestartEnabled && i.V2 && i.Authenticated && !i.Stopping
        && i.Credential == AuthCredential.Persistent && !i.PackagedApp
        && (i.IsOwnLocalConnection
            ? i.ElevationRunning && i.MachinePrimed && i.ServiceUpToDate
            : i.LockScreenCredentialPresent);
}
