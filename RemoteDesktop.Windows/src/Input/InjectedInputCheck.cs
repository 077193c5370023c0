using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Tells the app's own synthetic input apart from the user's physical input. There are two sources: a
/// timestamp this process sets when it injects input, and a stamp file the agent writes when it injects
/// input. <see cref="RemoteInputWithin(TimeSpan)"/> reads both.
/// </summary>
public static class InjectedInputCheck
{
    /// <summary>Tick count of the last input this process injected.</summary>
    public static long LastInjectedAtTicks => Interlocked.Read(ref _lastInjectedAtTicks);

    /// <summary>
    /// TickCount64 is milliseconds since boot, the same clock AgentClock uses by default, so the
    /// two stamps compare directly.
    /// </summary>
    internal static void NoteInjected() =>
        Interlocked.Exchange(ref _lastInjectedAtTicks, Environment.TickCount64);

    /// <summary>
    /// 0 means "never injected or reset", and RemoteInputWithin skips it.
    /// </summary>
    private static long _lastInjectedAtTicks;

    /// <summary>True when the most recently read input message carries the app's own extra-info marker.</summary>
    public static bool LastMessageWasInjectedByRallazo() =>
        GetMessageExtraInfo() == SendInputInjector.ExtraInfoMarker;

    /// <remarks>Checks both sources against the current tick count.</remarks>
    public static bool RemoteInputWithin(TimeSpan window) => RemoteInputWithin(window, Environment.TickCount64);

    /// <remarks>Same as <see cref="RemoteInputWithin(TimeSpan)"/>, with the current tick count passed in.
    /// A stamp from the agent counts only when it is not in the future and falls inside the window.</remarks>
    internal static bool RemoteInputWithin(TimeSpan window, long nowTicks)
    {
        // Fractional milliseconds are dropped: 1500.9 ms becomes 1500.
        var windowMs = (long)window.TotalMilliseconds;
        var own = LastInjectedAtTicks;
        // A match on the process's own timestamp returns before the stamp file is read.
        if (own != 0 && nowTicks - own <= windowMs) return true;

        var stamp = ReadAgentStamp();
        // A stamp ahead of now is rejected. For example, one written before the last reboot is
        // ahead once the tick count restarts.
        return stamp != 0 && nowTicks - stamp >= 0 && nowTicks - stamp <= windowMs;
    }

    /// <summary>The default window for <see cref="RemoteInputWithin(TimeSpan)"/>.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// null when the common application data folder cannot be resolved. Writing and reading the
    /// stamp are then skipped.
    /// </summary>
    internal static string? AgentStampPath { get; set; } = DefaultStampPath();

    /// <summary>The clock the agent's stamp writes are throttled on. Tests can replace it.</summary>
    internal static Func<long> AgentClock { get; set; } = () => Environment.TickCount64;

    private static string? DefaultStampPath()
    {
        try
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Rallazo", "agent-input.stamp");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Called from the agent's own input-injection path. Writes the current tick count to the stamp
    /// file, at most once per <see cref="AgentStampMinIntervalMs"/>.</summary>
    internal static void NoteInjectedByAgent()
    {
        var path = AgentStampPath;
        if (path == null) return;

        var now = AgentClock();
        var last = Interlocked.Read(ref _lastAgentWriteTicks);
        // Example: with the last write at 1000 ms, a call at 1200 is dropped and a call at 1250
        // writes.
        if (last != 0 && now - last < AgentStampMinIntervalMs) return;
        // One writer at a time: a contending writer that loses the CAS simply drops this stamp.
        if (Interlocked.CompareExchange(ref _lastAgentWriteTicks, now, last) != last) return;

        // This counts stamps handed to the writer, not writes that succeeded.
        Interlocked.Increment(ref _agentWriteCount);
        // now is captured before the task starts, so the file records the injection time, not the
        // time of the write.
        _ = Task.Run(() =>
        {
            try
            {
                // OpenOrCreate does not truncate, so the first 8 bytes are overwritten in place
                // and the file stays 8 bytes long.
                using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                file.Write(BitConverter.GetBytes(now), 0, 8);
            }
            catch (Exception) { /* best-effort: a missed stamp only degrades suppression */ }
        });
    }

    private static long ReadAgentStamp()
    {
        var path = AgentStampPath;
        if (path == null) return 0;
        try
        {
            // Write and delete are shared, so the agent writing at the same moment does not make
            // this read fail.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            Span<byte> buf = stackalloc byte[sizeof(long)];
            // A short read, such as from an empty file, counts as no stamp.
            return file.Read(buf) == sizeof(long) ? BitConverter.ToInt64(buf) : 0;
        }
        catch (Exception) { return 0; }
    }

    internal const int AgentStampMinIntervalMs = 250;
    private static long _lastAgentWriteTicks;

    internal static long AgentWriteCountForTest => Interlocked.Read(ref _agentWriteCount);
    private static long _agentWriteCount;

    internal static void ResetAgentThrottleForTest() => Interlocked.Exchange(ref _lastAgentWriteTicks, 0);

    /// <summary>Clears the process-wide injection timestamp between tests.</summary>
    internal static void ResetForTest() => Interlocked.Exchange(ref _lastInjectedAtTicks, 0);

    [DllImport("user32.dll")]
    private static extern nint GetMessageExtraInfo();
}
