namespace RemoteDesktop.Core.Session;

/// <summary>
/// The limit on concurrent incoming sessions. Sessions that are stopping do not count. Several
/// pending sessions can pass <see cref="CanAdmit"/> together, so the owner checks again with
/// <see cref="AuthenticatedOverLimit"/> when one authenticates.
/// </summary>
public static class HostSessionAdmission
{
    /// <summary>True while fewer than <paramref name="maxSessions"/> sessions are authenticated and
    /// fewer than <paramref name="maxPending"/> are still authenticating.</summary>
    public static bool CanAdmit(IReadOnlyCollection<HostSession> sessions, int maxSessions, int maxPending)
        => CanAdmit(States(sessions), maxSessions, maxPending);

    /// <summary>True when more than <paramref name="maxSessions"/> sessions are authenticated.</summary>
    public static bool AuthenticatedOverLimit(IReadOnlyCollection<HostSession> sessions, int maxSessions)
        => AuthenticatedOverLimit(States(sessions), maxSessions);

    internal static bool CanAdmit(IEnumerable<(bool Authenticated, bool Stopping)> sessions, int maxSessions, int maxPending)
    {
        var live = sessions.Where(s => !s.Stopping).ToList();
        return live.Count(s => s.Authenticated) < maxSessions && live.Count(s => !s.Authenticated) < maxPending;
    }

    internal static bool AuthenticatedOverLimit(IEnumerable<(bool Authenticated, bool Stopping)> sessions, int maxSessions)
        => sessions.Count(s => s.Authenticated && !s.Stopping) > maxSessions;

    private static IEnumerable<(bool, bool)> States(IEnumerable<HostSession> sessions)
        => sessions.Select(s => (s.IsAuthenticated, s.IsStopping));
}
