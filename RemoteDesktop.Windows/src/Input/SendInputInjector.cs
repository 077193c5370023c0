using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Windows.Desktop;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Plays the viewer's input on this desktop with SendInput. Every event carries the app's marker in
/// dwExtraInfo and is noted in <see cref="InjectedInputCheck"/>, so checks that want physical input
/// can tell it apart. Pointer positions are fractions of the captured monitor, mapped onto the
/// virtual desktop.
/// </summary>
public sealed class SendInputInjector : IInputInjector
{
    /// <summary>The marker InjectedInputCheck.LastMessageWasInjectedByRallazo looks for.</summary>
    internal const uint ExtraInfoMarker = 0x555A4552;

    /// <summary>In the lock-screen agent (<c>--agent</c>) the input is also stamped for the desktop program.</summary>
    private static readonly bool InAgent =
        Environment.GetCommandLineArgs().Contains("--agent", StringComparer.OrdinalIgnoreCase);

    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001;
    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    private const uint MOUSEEVENTF_LEFTUP = 0x0004;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    private const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    private const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const uint MAPVK_VK_TO_VSC = 0;
    private const int SM_XVIRTUALSCREEN = 76;
    private const int SM_YVIRTUALSCREEN = 77;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("sas.dll")]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    /// <summary>
    /// Ctrl+Alt+Del can only be raised by a service running as LocalSystem, and only when the
    /// SoftwareSASGeneration policy lets services do it (1 = services, 3 = services and ease of access).
    /// </summary>
    public bool SupportsSecureAttention
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                if (!identity.IsSystem) return false;
                var policy = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                    "SoftwareSASGeneration", 0);
                return policy is int value && (value & 1) != 0;
            }
            catch (Exception) { return false; }
        }
    }

    public void Inject(InputEvent input, ScreenRect monitor)
    {
        // SendInput only reaches the desktop the thread is attached to, so the thread follows the
        // input desktop (for example to a UAC prompt, when this process may open it).
        InputDesktop.Follow();
        switch (input.Type)
        {
            case InputEventType.MouseMove:
                Send(Move(input, monitor));
                break;
            case InputEventType.MouseButton:
                // The pointer is moved first, so the click lands where the viewer clicked.
                Send(Move(input, monitor), Mouse(0, 0, ButtonFlags(input.Button, input.IsPressed)));
                break;
            case InputEventType.MouseWheel:
                Send(Mouse(0, 0, MOUSEEVENTF_WHEEL, unchecked((uint)input.WheelDelta)));
                break;
            case InputEventType.Key:
                Send(Key(input.KeyCode, input.IsPressed));
                break;
            case InputEventType.Text:
                SendText(input.Text);
                break;
            case InputEventType.SecureAttention:
                if (SupportsSecureAttention)
                {
                    SendSAS(false);
                    NoteInjected();
                }
                break;
        }
    }

    /// <summary>
    /// An absolute move to the event's position on <paramref name="monitor"/>. Absolute coordinates
    /// with VIRTUALDESK run 0..65535 across the whole virtual desktop, so a monitor left of or above
    /// the primary one (negative desktop coordinates) is reached too.
    /// </summary>
    private static INPUT Move(InputEvent input, ScreenRect monitor)
    {
        // Fraction 1.0 is the right or bottom edge, the last pixel of the monitor.
        int px = monitor.X + (int)Math.Round(input.X * Math.Max(0, monitor.Width - 1));
        int py = monitor.Y + (int)Math.Round(input.Y * Math.Max(0, monitor.Height - 1));
        int vx = GetSystemMetrics(SM_XVIRTUALSCREEN), vy = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int vw = Math.Max(1, GetSystemMetrics(SM_CXVIRTUALSCREEN)), vh = Math.Max(1, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        return Mouse(Normalize(px - vx, vw), Normalize(py - vy, vh), MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK);
    }

    /// <summary>
    /// Windows maps a normalized n back to pixel n * size / 65536, rounded down; rounding up here makes
    /// that land exactly on <paramref name="offset"/>. For example, pixel 1919 of 1920 gives 65502.
    /// </summary>
    private static int Normalize(int offset, int size) => (int)(((long)offset * 65536 + size - 1) / size);

    private static uint ButtonFlags(MouseButton button, bool pressed) => button switch
    {
        MouseButton.Right => pressed ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
        MouseButton.Middle => pressed ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
        _ => pressed ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
    };

    private static INPUT Mouse(int dx, int dy, uint flags, uint data = 0) => new()
    {
        type = INPUT_MOUSE,
        u = new InputUnion
        {
            mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags, dwExtraInfo = ExtraInfoMarker },
        },
    };

    /// <summary>A virtual-key stroke, with its scan code so layout-aware applications see the right key.</summary>
    private static INPUT Key(int virtualKey, bool pressed)
    {
        var vk = (ushort)(virtualKey & 0xFF);
        uint flags = pressed ? 0 : KEYEVENTF_KEYUP;
        if (IsExtended(vk)) flags |= KEYEVENTF_EXTENDEDKEY;
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new InputUnion
            {
                ki = new KEYBDINPUT
                {
                    wVk = vk,
                    wScan = (ushort)MapVirtualKeyW(vk, MAPVK_VK_TO_VSC),
                    dwFlags = flags,
                    dwExtraInfo = ExtraInfoMarker,
                },
            },
        };
    }

    /// <summary>
    /// Keys whose scan code carries the E0 prefix: the navigation block, the arrows, the right-hand
    /// Ctrl and Alt, Num Lock, keypad divide, the Windows and menu keys, Print Screen and Break.
    /// </summary>
    private static bool IsExtended(ushort vk) => vk is
        0x21 or 0x22 or 0x23 or 0x24 // Page Up, Page Down, End, Home
        or 0x25 or 0x26 or 0x27 or 0x28 // arrows
        or 0x2C or 0x2D or 0x2E // Print Screen, Insert, Delete
        or 0x03 or 0x90 or 0x6F // Break, Num Lock, keypad divide
        or 0x5B or 0x5C or 0x5D // Windows keys, menu key
        or 0xA3 or 0xA5; // right Ctrl, right Alt

    /// <summary>Typed text goes in as Unicode characters, independent of the host's keyboard layout.</summary>
    private static void SendText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var inputs = new INPUT[text.Length * 2];
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate pair is sent as its two UTF-16 units, each down and up, as Windows expects.
            inputs[2 * i] = Unicode(text[i], 0);
            inputs[2 * i + 1] = Unicode(text[i], KEYEVENTF_KEYUP);
        }
        Send(inputs);
    }

    private static INPUT Unicode(char c, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | flags, dwExtraInfo = ExtraInfoMarker },
        },
    };

    private static void Send(params INPUT[] inputs)
    {
        // Noted before sending: the app's own input hooks may see the event before SendInput returns.
        NoteInjected();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    private static void NoteInjected()
    {
        InjectedInputCheck.NoteInjected();
        if (InAgent) InjectedInputCheck.NoteInjectedByAgent();
    }
}
