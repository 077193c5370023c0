namespace RemoteDesktop.Core.Input;

public enum MouseButton { Left, Right, Middle }

public enum InputEventType { MouseMove, MouseButton, MouseWheel, Key, Text, SecureAttention }

/// <summary>One input event the viewer sends to the host; only the fields of its type are set.</summary>
public sealed class InputEvent
{
    public InputEventType Type { get; set; }
    /// <summary>Pointer position as a fraction (0..1) of the remote screen's width and height.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public MouseButton Button { get; set; }
    /// <summary>Windows virtual-key code.</summary>
    public int KeyCode { get; set; }
    /// <summary>Key or button down (true) or up (false).</summary>
    public bool IsPressed { get; set; }
    /// <summary>Typed text (Unicode), sent as is instead of key strokes.</summary>
    public string? Text { get; set; }
    /// <summary>Wheel movement; 120 is one notch, positive away from the user.</summary>
    public int WheelDelta { get; set; }
}
