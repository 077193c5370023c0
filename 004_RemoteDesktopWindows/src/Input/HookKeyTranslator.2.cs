using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Kancadan gelen tuşların basılı durumunu izler ve ToUnicodeEx ile geçerli klavye düzenine
/// göre metne çevirir.
/// </summary>
public sealed class HookKeyTranslator
{
    const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1;
    const int VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5, VK_CAPITAL = 0x14;
    const int VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    /// <summary>
    /// Indexed by virtual-key code. Bit 0x80 means down and bit 0x01 means toggled, as ToUnicodeEx
    /// reads them.
    /// </summary>
    readonly byte[] _state = new byte[256];

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, StringBuilder pwszBuff, int cchBuff, uint wFlags, nint dwhkl);

    [DllImport("user32.dll")]
    static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll")]
    static extern short GetKeyState(int nVirtKey);

    /// Her tuşun basılı/bırakılmış hâli kendi durum dizimizde tutulur.
    public void Track(HookedKey key)
    {
        var pressed = key.IsPressed ? (byte)0x80 : (byte)0;

        // Codes out of range are not stored, but Caps Lock is still refreshed below.
        if (key.VirtualKey is >= 0 and < 256)
        {
            _state[key.VirtualKey] = pressed;
        }

        switch (key.VirtualKey)
        {
            // Generic Shift, Ctrl and Alt count as down while either side is down. Releasing one
            // side leaves them set if the other is still held.
            case VK_LSHIFT or VK_RSHIFT: _state[VK_SHIFT] = Either(VK_LSHIFT, VK_RSHIFT); break;
            case VK_LCONTROL or VK_RCONTROL: _state[VK_CONTROL] = Either(VK_LCONTROL, VK_RCONTROL); break;
            case VK_LMENU or VK_RMENU: _state[VK_MENU] = Either(VK_LMENU, VK_RMENU); break;
        }

        // Caps Lock'un kilit durumu yerel klavyeden okunur.
        _state[VK_CAPITAL] = (byte)((_state[VK_CAPITAL] & 0x80) | (GetKeyState(VK_CAPITAL) & 1));
    }

    byte Either(int a, int b) => (byte)((_state[a] | _state[b]) & 0x80);

    /// Ctrl veya Win basılıysa kısayol sayılır.
    public bool IsShortcut()
    {
        var control = (_state[VK_CONTROL] & 0x80) != 0;
        var menu = (_state[VK_MENU] & 0x80) != 0;
        var win = (_state[VK_LWIN] & 0x80) != 0 || (_state[VK_RWIN] & 0x80) != 0;

        // AltGr, Ctrl+Alt olarak gelir ve karakter yazar; kısayol sayılmaz.
        if (control && menu)
        {
            return false;
        }

        // Alt alone is not a shortcut, and Ctrl+Alt counts as text even with Win held.
        return control || win;
    }

    public string? ToText(HookedKey key)
    {
        if (!key.IsPressed)
        {
            return null;
        }

        if (IsShortcut())
        {
            return null;
        }

        var buffer = new StringBuilder(8);
        // GetKeyboardLayout(0) gives the layout of the calling thread.
        var length = ToUnicodeEx((uint)key.VirtualKey, key.ScanCode, _state, buffer, buffer.Capacity, 0, GetKeyboardLayout(0));

        // A negative result is a dead key and zero is no character; neither gives text.
        if (length <= 0)
        {
            return null;
        }

        // Kontrol karakteri üreten tuşlar metin sayılmaz.
        var text = buffer.ToString(0, Math.Min(length, buffer.Length));
        // One control character rejects the whole result, even if other characters came with it.
        foreach (var ch in text)
        {
            if (ch < 0x20 || ch == 0x7F)
            {
                return null;
            }
        }

        return text.Length > 0 ? text : null;
    }
}
