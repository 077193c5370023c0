namespace RemoteDesktop.Core.Capture;

/// <summary>
/// Merges the damage of a frame that was never delivered (older) into the frame that replaces it
/// (newer), so the result describes the newer frame against the last frame delivered.
/// </summary>
public static class DamageMerge
{
    /// <summary>A null list in the result means the two cannot be combined: send a full frame.</summary>
    public static (IReadOnlyList<ScreenRect>? Dirty, IReadOnlyList<ScreenMove>? Moves) Merge(
        IReadOnlyList<ScreenRect>? olderDirty, IReadOnlyList<ScreenMove>? olderMoves,
        IReadOnlyList<ScreenRect>? newerDirty, IReadOnlyList<ScreenMove>? newerMoves)
    {
        if (olderDirty is null || olderMoves is null || newerDirty is null || newerMoves is null)
            return (null, null);
        // Without newer moves the older moves still hold; every region either frame redrew is dirty.
        if (newerMoves.Count == 0)
            return ([.. olderDirty, .. newerDirty], olderMoves);
        // Two rounds of moves do not fold into one round applied to the delivered frame.
        if (olderMoves.Count > 0)
            return (null, null);
        // The newer moves now copy from the delivered frame; where their source was redrawn by the
        // older frame, the copied pixels are stale, so that destination is redrawn too.
        var stale = newerMoves.Where(m => olderDirty.Any(d => d.IntersectsWith(m.Source))).Select(m => m.Destination);
        return ([.. olderDirty, .. newerDirty, .. stale], newerMoves);
    }
}
