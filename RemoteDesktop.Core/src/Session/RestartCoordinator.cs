namespace RemoteDesktop.Core.Session;

/// <summary>
/// The host's single restart slot. A request claims it and starts a one-minute pause in which
/// further requests are "busy"; cancelling or completing frees the slot (the pause runs on).
/// </summary>
public sealed class RestartCoordinator
{
    private static readonly TimeSpan Pause = TimeSpan.FromMinutes(1);
    private readonly object _gate = new();
    private bool _inFlight;
    private DateTime? _lastBegin;

    /// <summary>False while a restart is in flight or within a minute of the last request.</summary>
    public bool GateOpen(DateTime now)
    {
        lock (_gate) return !_inFlight && (_lastBegin is not { } t || now - t >= Pause);
    }

    /// <summary>Claims the slot, or sets <paramref name="deny"/> to "busy" when it is taken.</summary>
    public void TryBegin(DateTime now, ref string? deny)
    {
        lock (_gate)
        {
            if (!GateOpen(now)) { deny = "busy"; return; }
            _inFlight = true;
            _lastBegin = now;
        }
    }

    /// <summary>Frees the slot after a cancel or failure (<paramref name="reason"/>: "session" = lock or
    /// user switch, "local" = anything else; both keep the pause).</summary>
    public void Cancel(string reason)
    {
        lock (_gate) _inFlight = false;
    }

    /// <summary>Frees the slot once the restart call was made.</summary>
    public void Complete()
    {
        lock (_gate) _inFlight = false;
    }
}
