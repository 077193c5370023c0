namespace RemoteDesktop.Core.Input;

/// <summary>
/// Turns a pointer position inside the drawn remote image (x, y within width × height, letterbox
/// already removed) into an event with positions as fractions of the image, clamped to 0..1, so the
/// host can scale them to its own screen size.
/// </summary>
public static class CoordinateMapper
{
    public static InputEvent MouseMove(double x, double y, int width, int height)
        => new() { Type = InputEventType.MouseMove, X = Fraction(x, width), Y = Fraction(y, height) };

    public static InputEvent MouseButton(double x, double y, int width, int height, MouseButton button, bool pressed)
        => new()
        {
            Type = InputEventType.MouseButton, X = Fraction(x, width), Y = Fraction(y, height),
            Button = button, IsPressed = pressed,
        };

    // An empty image (no frame or no layout yet) maps everything to the origin.
    private static double Fraction(double v, int size) => size <= 0 || double.IsNaN(v) ? 0 : Math.Clamp(v / size, 0, 1);
}
