/*
 * Checks how DamageMerge folds an older frame's damage, its dirty rects and moves, into a newer
 * frame's so the two can go out as one update. Dirty rects are joined older first. Only one side
 * may carry moves. A null older side, which is a full frame, or moves on both sides give (null,
 * null).
 */
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Tests.Capture;

public sealed class DamageMergeTests
{
    private static readonly ScreenRect A = new(0, 0, 10, 10), B = new(100, 100, 20, 20);
    /// <summary>
    /// A move whose source starts at (0, 50) and whose destination is the 200×50 strip at the top.
    /// </summary>
    private static readonly ScreenMove Scroll = new(0, 50, new ScreenRect(0, 0, 200, 50));

    [Fact]
    public void Newer_without_moves_keeps_older_moves_and_joins_the_dirty_rects()
    {
        var (dirty, moves) = DamageMerge.Merge([A], [Scroll], [B], []);
        Assert.Equal([A, B], dirty!);
        Assert.Equal([Scroll], moves!);
    }

    [Fact]
    public void Newer_move_from_a_region_the_older_frame_redrew_redraws_its_destination()
    {
        var redrawnSource = new ScreenRect(10, 60, 5, 5);
        // (10, 60) lies inside the move's source rows 50 to 99, so the destination is redrawn
        // after the joined rects, while the move itself is kept.
        var (dirty, moves) = DamageMerge.Merge([redrawnSource], [], [B], [Scroll]);
        Assert.Equal([redrawnSource, B, Scroll.Destination], dirty!);
        Assert.Equal([Scroll], moves!);

        (dirty, _) = DamageMerge.Merge([B], [], [], [Scroll]);
        Assert.Equal([B], dirty!);   // source untouched: the move alone is right
    }

    [Fact]
    public void Moves_on_both_sides_or_a_full_frame_cannot_be_combined()
    {
        Assert.Equal((null, null), DamageMerge.Merge([], [Scroll], [], [Scroll]));
        Assert.Equal((null, null), DamageMerge.Merge(null, null, [A], []));
    }
}
