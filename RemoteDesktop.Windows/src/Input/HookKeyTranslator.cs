using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Works out the character a hooked keystroke produces. The class keeps its own modifier and Caps Lock
/// state from the hook's event stream, so <c>ToUnicodeEx</c> reads the same state the hook reported.
/// Kancadan gelen tuşların basılı durumunu izler ve ToUnicodeEx ile geçerli klavye düzenine
/// göre metne çevirir.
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
    /// <remarks>Her tuşun basılı/bırakılmış hâli kendi durum dizimizde tutulur.</remarks>
    public void Track(HookedKey key)
    {
        var value = key.IsPressed ? (byte)0x80 : (byte)0;
        // Codes outside 0–255 are not stored, but the Caps Lock refresh below still runs.
        if (key.VirtualKey >= 0 && key.VirtualKey < 256) _state[key.VirtualKey] = value;

        // The unsided modifier counts as down while either of its sides is down.
        // Generic Shift, Ctrl and Alt count as down while either side is down. Releasing one
        // side leaves them set if the other is still held.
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
        // Caps Lock'un kilit durumu yerel klavyeden okunur.
        _state[VK_CAPITAL] = (byte)((_state[VK_CAPITAL] & 0x80) | (GetKeyState(VK_CAPITAL) & 0x01));
    }

    /// <summary>The pressed bit when either side is down.</summary>
    private byte Either(int left, int right) => (byte)((_state[left] | _state[right]) & 0x80);

    /// <summary>True while Ctrl or Win is held. Ctrl together with Alt is AltGr, which is treated as text.</summary>
    /// <remarks>Ctrl veya Win basılıysa kısayol sayılır.</remarks>
    public bool IsShortcut()
    {
        var ctrl = (_state[VK_CONTROL] & 0x80) != 0;
        var alt = (_state[VK_MENU] & 0x80) != 0;
        var win = (_state[VK_LWIN] & 0x80) != 0 || (_state[VK_RWIN] & 0x80) != 0;
        // This is checked first, so Ctrl+Alt is never a shortcut, even with Win held.
        // AltGr, Ctrl+Alt olarak gelir ve karakter yazar; kısayol sayılmaz.
        if (ctrl && alt) return false;
        // Alt alone is not a shortcut, and Ctrl+Alt counts as text even with Win held.
        return ctrl || win;
    }

    /// <summary>The text a key press produces. Returns null for a release, a shortcut, no character, or any
    /// control character (below space, or DEL).</summary>
    public string? ToText(HookedKey key)
    {
        if (!key.IsPressed) return null;
        if (IsShortcut()) return null;

        var wide = new StringBuilder(8);
        // GetKeyboardLayout(0) gives the layout of the calling thread.
        // Uses the layout of the current thread (0). A negative result means a dead key was stored
        // for the next press, and it yields null.
        var n = ToUnicodeEx((uint)key.VirtualKey, key.ScanCode, _state, wide, wide.Capacity, 0, GetKeyboardLayout(0));
        // A negative result is a dead key and zero is no character; neither gives text.
        if (n <= 0) return null;
        // Math.Min keeps the slice within what the buffer actually holds.
        var text = wide.ToString(0, Math.Min(n, wide.Length));
        // Kontrol karakteri üreten tuşlar metin sayılmaz.
        // One control character rejects the whole result, even if other characters came with it.
        foreach (var c in text)
            if (c < ' ' || c == '\x7f') return null;
        return text.Length == 0 ? null : text;
    }
}
