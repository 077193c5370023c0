/*
 * Checks that CursorBitmap.ComputeId yields 24 lowercase hex characters, depends on the pixel
 * contents rather than on the array instance, and changes when only the first argument moves from
 * 0 to 1.
 */
using RemoteDesktop.Windows.Input;

namespace RemoteDesktop.Tests.Windows;

public sealed class CursorBitmapTests
{
    [Fact]
    public void Id_is_24_lower_hex_stable_and_changes_with_the_hotspot()
    {
        // A 2×2 image at four bytes per pixel takes 16 bytes, and setting the first byte keeps
        // them from being all zero.
        var pixels = new byte[2 * 2 * 4];
        pixels[0] = 0xFF;
        var id = CursorBitmap.ComputeId(0, 0, 2, 2, pixels);

        Assert.Matches("^[0-9a-f]{24}$", id);
        Assert.Equal(id, CursorBitmap.ComputeId(0, 0, 2, 2, (byte[])pixels.Clone()));
        Assert.NotEqual(id, CursorBitmap.ComputeId(1, 0, 2, 2, pixels));
    }
}
