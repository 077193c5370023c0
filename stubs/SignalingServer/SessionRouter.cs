// Part of the stand-in signalling server: which connection is which device, and the sessions.
namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>One session: the viewer's connection and the target device. The viewer's messages go to
/// every connection of the target device (a desktop that answers "busy" and the lock-screen agent
/// both hear them; the side without the session ignores them); the host connection, whose leaving
/// the viewer is told of, is the one that last sent anything for it.</summary>
public sealed class RoutedSession(string id, string viewerConnection, string viewerDevice, string targetDevice)
{
    public string Id { get; } = id;
    public string ViewerConnection { get; } = viewerConnection;
    public string ViewerDevice { get; } = viewerDevice;
    public string TargetDevice { get; } = targetDevice;
    public string? HostConnection { get; set; }
}

/// <summary>Signed-in connections and open sessions; safe to use from several hub calls at once.</summary>
public sealed class SessionRouter
{
    private readonly Dictionary<string, string> _deviceOf = new();
    private readonly Dictionary<string, RoutedSession> _sessions = new();
    private readonly object _gate = new();

    public void Bind(string connectionId, string deviceId) { lock (_gate) _deviceOf[connectionId] = deviceId; }

    public string? DeviceOf(string connectionId)
    {
        lock (_gate) return _deviceOf.GetValueOrDefault(connectionId);
    }

    public string[] ConnectionsOf(string deviceId)
    {
        lock (_gate) return _deviceOf.Where(p => p.Value == deviceId).Select(p => p.Key).ToArray();
    }

    public string[] Online(IEnumerable<string> deviceIds)
    {
        lock (_gate) return deviceIds.Where(id => _deviceOf.ContainsValue(id)).Distinct().ToArray();
    }

    public RoutedSession Open(string viewerConnection, string viewerDevice, string targetDevice)
    {
        var session = new RoutedSession(Guid.NewGuid().ToString("N"), viewerConnection, viewerDevice, targetDevice);
        lock (_gate) _sessions[session.Id] = session;
        return session;
    }

    public void End(string sessionId) { lock (_gate) _sessions.Remove(sessionId); }

    /// <summary>The connections a message from <paramref name="sender"/> goes to; none when the
    /// sender has no part in the session.</summary>
    public string[] Route(string sessionId, string sender)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var s)) return [];
            if (sender == s.ViewerConnection)
                return _deviceOf.Where(p => p.Value == s.TargetDevice && p.Key != sender).Select(p => p.Key).ToArray();
            if (_deviceOf.GetValueOrDefault(sender) != s.TargetDevice) return [];
            s.HostConnection = sender;
            return [s.ViewerConnection];
        }
    }

    /// <summary>Unbinds a connection and drops its sessions. Returns, for each session whose host
    /// went away, the session id and the viewer's connection to tell.</summary>
    public List<(string SessionId, string ViewerConnection)> Drop(string connectionId)
    {
        lock (_gate)
        {
            _deviceOf.Remove(connectionId);
            var lost = new List<(string, string)>();
            foreach (var s in _sessions.Values.ToList())
            {
                if (s.HostConnection == connectionId) lost.Add((s.Id, s.ViewerConnection));
                if (s.HostConnection == connectionId || s.ViewerConnection == connectionId) _sessions.Remove(s.Id);
            }
            return lost;
        }
    }
}
