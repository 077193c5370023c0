namespace RemoteDesktop.Core.Capture;

/// <summary>Captures one monitor of the local desktop.</summary>
public interface IScreenCapturer : IDisposable
{
    int ScreenWidth { get; }
    int ScreenHeight { get; }
    /// <summary>Number of monitors, at least 1.</summary>
    int MonitorCount { get; }
    int CurrentMonitor { get; }
    /// <summary>Desktop position of the captured monitor's top-left corner.</summary>
    (int X, int Y) CurrentMonitorOrigin { get; }
    IReadOnlyList<MonitorDescriptor> GetMonitors();
    /// <summary>Captures another monitor; an index out of range or the current one does nothing.</summary>
    void SelectMonitor(int index);
    /// <summary>The next frame, or null when none came within the timeout.</summary>
    CapturedFrame? TryCaptureFrame(int timeoutMs = 100);
    /// <summary>Microseconds the last capture waited for a frame (0 when not measured).</summary>
    long LastWaitMicros => 0;
    /// <summary>Microseconds the last capture spent copying the frame (0 when not measured).</summary>
    long LastCopyMicros => 0;
}
