namespace RemoteDesktop.Core.Session;

/// <summary>The host's remote restart (Windows: RestartHandler), set on <see cref="HostSession.RestartHandler"/>.</summary>
public interface IRestartHandler
{
    /// <summary>True when the viewer of <paramref name="session"/> may be offered a restart.</summary>
    bool CanOffer(HostSession session);
    /// <summary>Cancels a running countdown: "session" (lock or user switch) or "local".</summary>
    void Cancel(string reason);
    /// <summary>Handles the viewer's request; every state goes back through <paramref name="reply"/> (state, reason, seconds).</summary>
    void Request(HostSession session, string mode, Action<RestartState, string?, int> reply);
}
