/*
 * Tracks which session objects are streaming audio and reports only overall starts and stops. Also
 * filters clipboard text so repeats and excluded content are not forwarded.
 */
namespace RemoteDesktop.App.Services;

public sealed class AudioActivityCounter
{
    private readonly HashSet<object> _active = new();

    public int ActiveCount => _active.Count;

    public enum Transition { None, Started, Stopped }

    /// <summary>
    /// Sessions are kept in a set, so repeated true updates for one session count once. With two
    /// sessions streaming, stopping one returns None and stopping the second returns Stopped.
    /// </summary>
    public Transition Update(object session, bool streaming)
    {
        var before = _active.Count;
        if (streaming) _active.Add(session);
        else _active.Remove(session);

        if (before == 0 && _active.Count > 0) return Transition.Started;
        if (before > 0 && _active.Count == 0) return Transition.Stopped;
        return Transition.None;
    }
}

// Bakan -> bagli panel pano esitleme kapisi.
public sealed class ClipboardSyncGate
{
    public const string ExcludeFormat = "ExcludeClipboardContentFromMonitorProcessing";

    public string? LastSeen { get; set; }

    public static bool ShouldClear(string? pendingSecret, string? currentClipboardText)
        => pendingSecret is not null && currentClipboardText == pendingSecret;

    public bool ShouldForward(string text, bool excludedFromMonitor)
    {
        // LastSeen is updated even for excluded text, so that same text is not forwarded later
        // either.
        if (string.IsNullOrEmpty(text) || text == LastSeen) return false;
        LastSeen = text;
        return !excludedFromMonitor;
    }
}
