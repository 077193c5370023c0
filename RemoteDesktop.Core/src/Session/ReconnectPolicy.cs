namespace RemoteDesktop.Core.Session;

/// <summary>Small rules of handing a session to the lock screen and of reconnecting to it.</summary>
public static class ReconnectPolicy
{
    /// <summary>Time a last message (restart "initiating", handoff) gets to reach the peer before the host goes away.</summary>
    public static TimeSpan HandoffFlushDelay { get; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>While the screen is locked and the lock-screen service runs, the service takes
    /// incoming sessions, so the desktop program refuses them.</summary>
    public static bool ShouldRefuseIncoming(bool sessionLocked, bool lockScreenServiceRunning)
        => sessionLocked && lockScreenServiceRunning;

    /// <summary>True when the viewer stops waiting for the host's challenge: the session stopped or
    /// the wait reached its limit. A host that answered busy did not ignore us.</summary>
    public static bool HostIgnoredUs(bool busy, bool stopped, TimeSpan waited, TimeSpan limit)
        => !busy && (stopped || waited >= limit);
}
