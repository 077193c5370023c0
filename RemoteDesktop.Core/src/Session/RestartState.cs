namespace RemoteDesktop.Core.Session;

/// <summary>The host's answers to a remote restart request, as the viewer receives them.</summary>
public enum RestartState
{
    /// <summary>The host's user has the given seconds to cancel.</summary>
    CountingDown,
    /// <summary>The restart is being started.</summary>
    Initiating,
    Cancelled,
    /// <summary>Refused; the reason says why ("not-allowed", "unsupported", "privacy", "busy", "failed").</summary>
    Declined,
    /// <summary>The machine is going down; the viewer waits for it to come back.</summary>
    Rebooting,
    /// <summary>The lock-screen side is ready to take the viewer after the restart.</summary>
    ProviderArmed,
}
