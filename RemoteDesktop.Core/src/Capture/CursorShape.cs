namespace RemoteDesktop.Core.Capture;

/// <summary>
/// The host's mouse cursor image: top-down BGRA with real alpha, Width * Height * 4 bytes, and its
/// hotspot. <see cref="Id"/> (24 lower-case hex characters) names the shape, so the viewer can cache it.
/// </summary>
public sealed class CursorShape
{
    public string Id { get; init; } = "";
    /// <summary>The cursor is hidden on the host; the other fields are empty.</summary>
    public bool IsHidden { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int HotspotX { get; init; }
    public int HotspotY { get; init; }
    public byte[] Bgra { get; init; } = [];

    /// <summary>Sizes are positive, the pixels fill exactly Width * Height * 4 bytes and the hotspot lies inside.</summary>
    public bool IsWellFormed => Width > 0 && Height > 0 && Bgra.Length == (long)Width * Height * 4
        && HotspotX >= 0 && HotspotX < Width && HotspotY >= 0 && HotspotY < Height;
}
