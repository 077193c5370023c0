/*
 * Checks that a pointer position on the drawn image becomes a fraction of its width and height,
 * clamped to 0..1, which the host can then place on a monitor of any size.
 */
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Tests.Input;

public sealed class CoordinateMapperTests
{
    [Theory]
    [InlineData(500, 281.25, 1000, 562, 0.5, 0.5004)]
    [InlineData(0, 0, 1000, 562, 0, 0)]
    [InlineData(-20, 700, 1000, 562, 0, 1)]   // outside the drawn image: clamped to its edge
    [InlineData(10, 10, 0, 0, 0, 0)]          // nothing drawn yet
    public void Move_maps_to_fractions_of_the_image(double x, double y, int w, int h, double fx, double fy)
    {
        var e = CoordinateMapper.MouseMove(x, y, w, h);
        Assert.Equal(InputEventType.MouseMove, e.Type);
        Assert.Equal(fx, e.X, 3);
        Assert.Equal(fy, e.Y, 3);
    }

    [Fact]
    public void Button_carries_position_button_and_state()
    {
        // 250 / 1000 and 150 / 600 both give 0.25.
        var e = CoordinateMapper.MouseButton(250, 150, 1000, 600, MouseButton.Right, pressed: true);
        Assert.Equal((InputEventType.MouseButton, 0.25, 0.25, MouseButton.Right, true), (e.Type, e.X, e.Y, e.Button, e.IsPressed));
    }
}
