namespace RemoteDesktop.Core.Capture;

/// <summary>
/// One captured (or decoded) frame: tightly packed BGRA, Width * 4 bytes a row. Dirty and Moves
/// tell what changed since the previous frame; null means the whole frame changed.
/// </summary>
public sealed record CapturedFrame(
    int Width, int Height, byte[] Bgra,
    IReadOnlyList<ScreenRect>? Dirty = null,
    IReadOnlyList<ScreenMove>? Moves = null);

/// <summary>A rectangle on the captured screen, in pixels.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    internal bool IntersectsWith(ScreenRect o)
        => X < o.X + o.Width && o.X < X + Width && Y < o.Y + o.Height && o.Y < Y + Height;
}

/// <summary>
/// A moved region: the pixels at (SourceX, SourceY) of the previous frame, Destination's size, now
/// lie at Destination. Moves are applied before the dirty rectangles are redrawn.
/// </summary>
public readonly record struct ScreenMove(int SourceX, int SourceY, ScreenRect Destination)
{
    internal ScreenRect Source => Destination with { X = SourceX, Y = SourceY };
}
