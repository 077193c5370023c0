namespace RemoteDesktop.Core.Session;

/// <summary>
/// The viewers whose sessions were handed to the lock screen while the screen is locked. For two
/// minutes after its handoff such a viewer's new attempt is answered "busy" (so it keeps trying
/// until the lock-screen service takes it); anyone else gets no answer. Unlocking clears the list.
/// </summary>
public sealed class HandoffAllowList
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(2);
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _handedOff = new();
    private bool _locked;

    /// <summary>The screen locked: a new list starts.</summary>
    public void OnLocked(DateTime nowUtc)
    {
        lock (_gate) { _locked = true; _handedOff.Clear(); }
    }

    public void OnUnlocked(DateTime nowUtc)
    {
        lock (_gate) { _locked = false; _handedOff.Clear(); }
    }

    /// <summary>A session of <paramref name="deviceId"/> was handed off; ignored once unlocked again.</summary>
    public void Add(string? deviceId, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(deviceId)) return;
        lock (_gate) if (_locked) _handedOff[deviceId] = nowUtc;
    }

    /// <summary>True when <paramref name="deviceId"/> is on the list and <paramref name="gate"/>
    /// (a throttle, asked only then) lets the busy reply out.</summary>
    public bool TryAdmitBusy(string deviceId, DateTime nowUtc, Func<bool> gate)
    {
        lock (_gate)
        {
            if (!_handedOff.TryGetValue(deviceId, out var at) || nowUtc - at >= Ttl) return false;
        }
        return gate();
    }
}
