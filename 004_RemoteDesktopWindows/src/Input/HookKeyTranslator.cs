using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Works out the character a hooked keystroke produces. The class keeps its own modifier and Caps Lock
/// state from the hook's event stream, so <c>ToUnicodeEx</c> reads the same state the hook reported.
/// </summary>
public sealed class HookKeyTranslator
{
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;
    private const int VK_CAPITAL = 0x14;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(
        uint wVirtKey, uint wScanCode, byte[] lpKeyState, StringBuilder pwszBuff, int cchBuff, uint wFlags, nint dwhkl);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    /// <summary>
    /// Indexed by virtual-key code, in the layout ToUnicodeEx reads: bit 0x80 means pressed, bit
    /// 0x01 means toggled.
    /// </summary>
    private readonly byte[] _state = new byte[256];

    /// <summary>Folds one event into the state that the next <see cref="ToText"/> reads.</summary>
    public void Track(HookedKey key)
    {
        var value = key.IsPressed ? (byte)0x80 : (byte)0;
        // Codes outside 0–255 are not stored, but the Caps Lock refresh below still runs.
        if (key.VirtualKey >= 0 && key.VirtualKey < 256) _state[key.VirtualKey] = value;

        // The unsided modifier counts as down while either of its sides is down.
        switch (key.VirtualKey)
        {
            case VK_LSHIFT:
            case VK_RSHIFT:
                // The value is recomputed from both sides, so releasing one Shift keeps VK_SHIFT
                // down while the other is still held.
                _state[VK_SHIFT] = Either(VK_LSHIFT, VK_RSHIFT);
                break;
            case VK_LCONTROL:
            case VK_RCONTROL:
                _state[VK_CONTROL] = Either(VK_LCONTROL, VK_RCONTROL);
                break;
            case VK_LMENU:
            case VK_RMENU:
                _state[VK_MENU] = Either(VK_LMENU, VK_RMENU);
                break;
        }

        // Caps Lock: the pressed bit comes from the hook and the toggle bit from the system.
        _state[VK_CAPITAL] = (byte)((_state[VK_CAPITAL] & 0x80) | (GetKeyState(VK_CAPITAL) & 0x01));
    }

    /// <summary>The pressed bit when either side is down.</summary>
    private byte Either(int left, int right) => (byte)((_state[left] | _state[right]) & 0x80);

    /// <summary>True while Ctrl or Win is held. Ctrl together with Alt is AltGr, which is treated as text.</summary>
    public bool IsShortcut()
    {
        var ctrl = (_state[VK_CONTROL] & 0x80) != 0;
        var alt = (_state[VK_MENU] & 0x80) != 0;
        var win = (_state[VK_LWIN] & 0x80) != 0 || (_state[VK_RWIN] & 0x80) != 0;
        // This is checked first, so Ctrl+Alt is never a shortcut, even with Win held.
        if (ctrl && alt) return false;
        return ctrl || win;
    }

    /// <summary>The text a key press produces. Returns null for a release, a shortcut, no character, or any
    /// control character (below space, or DEL).</summary>
    public string ToText(HookedKey key)
    {
        if (!key.IsPressed) return null;
        if (IsShortcut()) return null;

        var wide = new StringBuilder(8);
        // Uses the layout of the current thread (0). A negative result means a dead key was stored
        // for the next press, and it yields null.
        var n = ToUnicodeEx((uint)key.VirtualKey, key.ScanCode, _state, wide, wide.Capacity, 0, GetKeyboardLayout(0));
        if (n <= 0) return null;
        // Math.Min keeps the slice within what the buffer actually holds.
        var text = wide.ToString(0, Math.Min(n, wide.Length));
        foreach (var c in text)
            if (c < ' ' || c == '\x7f') return null;
        return text.Length == 0 ? null : text;
    }
}
