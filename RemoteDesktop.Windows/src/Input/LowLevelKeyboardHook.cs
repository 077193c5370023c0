/*
 * Installs a global low-level keyboard hook when constructed. While Capture is true, each physical
 * key-down or key-up becomes a HookedKey raised through KeyIntercepted and is swallowed, so the
 * local system never sees it. Non-action codes, injected keys and other messages go on through
 * CallNextHookEx. Dispose turns Capture off and removes the hook.
 */
using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Yakalama açıkken tuş vuruşlarını düşük seviyeli klavye kancasıyla yerel sistemden önce alır
/// ve <see cref="KeyIntercepted"/> ile bildirir; yapay üretilmiş tuşlar geçirilir.
/// </summary>
public sealed class LowLevelKeyboardHook : IDisposable
{
    const int WH_KEYBOARD_LL = 13;
    const int HC_ACTION = 0;
    const int WM_KEYDOWN = 0x0100;
    const int WM_KEYUP = 0x0101;
    const int WM_SYSKEYDOWN = 0x0104;
    const int WM_SYSKEYUP = 0x0105;
    const uint LLKHF_EXTENDED = 0x01;
    const uint LLKHF_INJECTED = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? lpModuleName);

    readonly HookProc _proc;
    nint _hook;

    public event Action<HookedKey>? KeyIntercepted;

    public bool Capture { get; set; }

    public LowLevelKeyboardHook()
    {
        // The delegate is kept in a field so the garbage collector does not reclaim it while
        // native code still holds it as the hook callback.
        _proc = OnKey;
        // Thread id 0 with the module handle of the process makes the hook global rather than tied
        // to one thread.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);

        if (_hook == nint.Zero)
        {
            throw new InvalidOperationException($"Klavye kancası kurulamadı (Win32 hata {Marshal.GetLastWin32Error()}).");
        }
    }

    nint OnKey(int nCode, nint wParam, nint lParam)
    {
        if (nCode != HC_ACTION || !Capture)
        {
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        // lParam points to a valid KBDLLHOOKSTRUCT only for HC_ACTION, which is why nCode is
        // checked first.
        var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);

        // SendInput ile üretilen tuşlar yutulmaz.
        if ((info.flags & LLKHF_INJECTED) != 0)
        {
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        var message = wParam.ToInt32();
        // WM_SYSKEYDOWN and WM_SYSKEYUP carry Alt combinations and F10, so these also count as
        // presses and releases.
        var isDown = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
        var isUp = message == WM_KEYUP || message == WM_SYSKEYUP;

        if (!isDown && !isUp)
        {
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        try
        {
            KeyIntercepted?.Invoke(new HookedKey((int)info.vkCode, info.scanCode, (info.flags & LLKHF_EXTENDED) != 0, isDown));
        }
        catch (Exception)
        {
            // Abonedeki bir hata kancayı düşürmemeli.
        }

        // A nonzero return without calling CallNextHookEx keeps the key from reaching the local
        // system and other hooks.
        return 1;
    }

    public void Dispose()
    {
        Capture = false;

        if (_hook != nint.Zero)
        {
            UnhookWindowsHookEx(_hook);
            // Zeroing the handle makes a second Dispose skip the unhook call.
            _hook = nint.Zero;
        }
    }
}
