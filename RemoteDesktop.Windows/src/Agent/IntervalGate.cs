namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// Admits at most one call per interval; the main window passes <see cref="TryEnter"/> to the
/// handoff allow list so that "busy" replies to a retrying viewer are throttled.
/// </summary>
public sealed class IntervalGate(int intervalMs)
{
    private readonly object _lock = new();
    private DateTimeOffset? _last;

    /// <summary>Tests move time with it.</summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>True when the interval has passed since the last admitted call (always the first time).</summary>
    public bool TryEnter()
    {
        lock (_lock)
        {
            var now = Clock.GetUtcNow();
            if (_last is { } last && now - last < TimeSpan.FromMilliseconds(intervalMs)) return false;
            _last = now;
            return true;
        }
    }
}
