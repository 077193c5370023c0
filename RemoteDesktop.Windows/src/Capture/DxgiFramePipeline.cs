using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// Copies acquired desktop frames from the GPU into one of two CPU-readable slots.
/// After a short calibration it decides whether to overlap the copy of one frame
/// with the delivery of the previous one (pipelined) or to copy and deliver each
/// frame in the same call (synchronous).
/// </summary>
internal sealed class DxgiFramePipeline
{
    internal enum AcquireStatus { Frame, Timeout, AccessLost, Failed }
    internal enum PipelineMode { Calibrating, Synchronous, Pipelined }

    internal readonly record struct Acquired(AcquireStatus Status,
        IReadOnlyList<ScreenRect>? Dirty = null, IReadOnlyList<ScreenMove>? Moves = null);

    internal readonly record struct Mapped(byte[] Bytes, double BlockMs);

    internal sealed record Delivered(byte[] Bgra, IReadOnlyList<ScreenRect>? Dirty, IReadOnlyList<ScreenMove>? Moves);

    private readonly Func<uint, Acquired> _acquire;
    private readonly Action<int> _copyToSlot;
    private readonly Action _release;
    private readonly Func<int, Mapped> _mapSlot;
    private readonly Func<long> _nowMs;

    // Mapped frames skipped before calibration samples are taken.
    internal const int WarmupFrames = 1;

    /// <summary>
    /// The median assumes an even count.
    /// </summary>
    internal const int CalibrationFrames = 8;

    // Median map block time at or above which the pipelined mode is chosen.
    internal const double PipelineThresholdMs = 8.0;

    // Wait used while a copied frame is pending, and the age after which a pending frame is delivered at once.
    internal const int ShortWaitMs = 20;

    private int _warmupLeft = WarmupFrames;
    private readonly double[] _samples = new double[CalibrationFrames];
    private int _sampleCount;
    internal PipelineMode Mode { get; private set; }

    private Pending? _pending;
    private long _lastReturnMs;
    private bool _hasReturned;
    private bool _resync;

    internal DxgiFramePipeline(Func<uint, Acquired> acquire, Action<int> copyToSlot,
        Action release, Func<int, Mapped> mapSlot, Func<long> nowMs)
    {
        _acquire = acquire;
        _copyToSlot = copyToSlot;
        _release = release;
        _mapSlot = mapSlot;
        _nowMs = nowMs;
    }

    /// <summary>
    /// Drops any pending frame, forces a full frame next and starts calibrating again.
    /// </summary>
    internal void Restart()
    {
        _pending = null;
        _resync = true;
        _hasReturned = false;
        Mode = PipelineMode.Calibrating;
        _warmupLeft = WarmupFrames;
        _sampleCount = 0;
    }

    /// <summary>
    /// Returns the next frame, or null when none is available.
    /// </summary>
    internal Delivered? Capture(int timeoutMs, out bool accessLost)
    {
        // A gap of more than ShortWaitMs since the last return means the caller is not keeping up,
        // so this call copies and delivers in one step instead of adding a frame of delay.
        bool callerWaited = _hasReturned && _nowMs() - _lastReturnMs > ShortWaitMs;
        try { return CaptureCore(timeoutMs, callerWaited, out accessLost); }
        finally { _lastReturnMs = _nowMs(); _hasReturned = true; }
    }

    private Delivered? CaptureCore(int timeoutMs, bool callerWaited, out bool accessLost)
    {
        accessLost = false;
        while (true)
        {
            if (_pending is { } waiting)
                return CaptureWithPending(waiting, out accessLost);

            // Negative timeouts are clamped before the uint cast so they do not become huge waits.
            var acquired = _acquire((uint)Math.Max(0, timeoutMs));
            switch (acquired.Status)
            {
                case AcquireStatus.Timeout:
                    return null;
                case AcquireStatus.AccessLost:
                    accessLost = true;
                    _resync = true;
                    return null;
                case AcquireStatus.Failed:
                    _resync = true;
                    return null;
            }

            if (Mode == PipelineMode.Pipelined && !callerWaited)
            {
                _pending = CopyNew(acquired, 0);
                if (_pending is not null) break;
                return null;
            }

            var nowCopied = CopyNew(acquired, 0);
            return nowCopied is { } c ? Deliver(c) : null;
        }

        return CaptureWithPending(_pending.Value, out accessLost);
    }

    private Delivered? CaptureWithPending(Pending waiting, out bool accessLost)
    {
        accessLost = false;

        // A pending frame this old is not held any longer: a newer frame replaces it if one is
        // ready now, with both frames' damage merged, otherwise it goes out as is.
        if (_nowMs() - waiting.AtMs > ShortWaitMs)
        {
            var probe = _acquire(0);
            if (probe.Status != AcquireStatus.Frame)
                return DeliverWithoutNewFrame(probe.Status, waiting, out accessLost);

            // Alternating 0 and 1 keeps the newer copy out of the slot still waiting to be mapped.
            var newer = CopyNew(probe, waiting.Slot ^ 1);
            if (newer is null)
            {
                _pending = null;
                return Deliver(waiting);
            }

            _pending = null;
            return Deliver(Supersede(waiting, newer.Value));
        }

        // Overlap step: the next frame is copied into the other slot while the waiting one is
        // delivered.
        var fresh = _acquire(ShortWaitMs);
        if (fresh.Status != AcquireStatus.Frame)
            return DeliverWithoutNewFrame(fresh.Status, waiting, out accessLost);

        _pending = CopyNew(fresh, waiting.Slot ^ 1);
        return Deliver(waiting);
    }

    private Delivered? DeliverWithoutNewFrame(AcquireStatus status, Pending waiting, out bool accessLost)
    {
        accessLost = status == AcquireStatus.AccessLost;
        _pending = null;

        // A timeout is not a fault, so only other statuses force a full frame.
        if (status != AcquireStatus.Timeout)
            _resync = true;
        return Deliver(waiting);
    }

    /// <summary>
    /// Combines the damage of an older pending frame with that of a newer one.
    /// </summary>
    private static Pending Supersede(Pending old, Pending fresh)
    {
        var (dirty, moves) = DamageMerge.Merge(old.Dirty, old.Moves, fresh.Dirty, fresh.Moves);
        // A null list from the merge means the damage could not be combined, so the whole frame is
        // reported as changed.
        bool full = old.FullDiff || fresh.FullDiff || dirty is null || moves is null;
        return fresh with { Dirty = full ? null : dirty, Moves = full ? null : moves, FullDiff = full };
    }

    /// <summary>Copies the acquired frame into a slot and releases it.</summary>
    private Pending? CopyNew(Acquired a, int slot)
    {
        // The resync flag moves onto this frame as FullDiff and is set again if the copy fails.
        bool needsResync = _resync;
        _resync = false;
        try
        {
            _copyToSlot(slot);
            return new Pending(slot, a.Dirty, a.Moves, needsResync, _nowMs());
        }
        catch (Exception)
        {
            _resync = true;
            return null;
        }
        finally
        {
            // The frame is released on every path, and a release error must not replace the copy
            // result.
            try { _release(); } catch (Exception) { }
        }
    }

    private Delivered? Deliver(Pending p)
    {
        Mapped mapped;
        try { mapped = _mapSlot(p.Slot); }
        catch (Exception)
        {
            // The consumer never sees this frame's damage, so the next copy has to be a full
            // frame.
            if (_pending is { } next)
                _pending = next with { FullDiff = true };
            else
                _resync = true;
            return null;
        }

        if (Mode == PipelineMode.Calibrating)
            Calibrate(mapped.BlockMs);

        if (p.FullDiff)
            return new Delivered(mapped.Bytes, null, null);

        return new Delivered(mapped.Bytes, p.Dirty, p.Moves);
    }

    private void Calibrate(double blockMs)
    {
        if (_warmupLeft > 0)
        {
            _warmupLeft--;
            return;
        }

        _samples[_sampleCount++] = blockMs;
        if (_sampleCount < CalibrationFrames) return;

        Array.Sort(_samples);
        // Eight sorted samples give a median of the mean of indices 3 and 4, e.g. 6 and 10 give
        // 8.0, which selects Pipelined.
        var median = (_samples[CalibrationFrames / 2 - 1] + _samples[CalibrationFrames / 2]) / 2.0;
        Mode = median >= PipelineThresholdMs ? PipelineMode.Pipelined : PipelineMode.Synchronous;
    }

    private readonly record struct Pending(int Slot, IReadOnlyList<ScreenRect>? Dirty,
        IReadOnlyList<ScreenMove>? Moves, bool FullDiff, long AtMs);
}
