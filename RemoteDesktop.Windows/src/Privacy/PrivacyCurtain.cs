using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Privacy;

/// <summary>
/// Bir karartma, kendi iş parçacığında: her monitörde siyah, tıklamayı geçiren, yakalamadan
/// dışlanmış ve en üstte duran bir pencere; uygulamanın kendi enjekte ettiği girdi dışında tüm
/// klavye ve fare girdisini düşüren düşük seviyeli kancalar; ve giriş masaüstünün izlenmesi
/// (Ctrl+Alt+Del güvenli masaüstüne geçirir ve karartmayı bitirir).
/// </summary>
internal sealed class PrivacyCurtain
{
    /// <summary>The dwExtraInfo the app's injector puts on its input (see InjectedInputCheck).</summary>
    private const nuint OwnInputMarker = 0x555A4552;
    private const uint WatchIntervalMs = 250;

    private readonly string _text;
    private readonly Action<PrivacyCurtain, PrivacyReason> _ended;
    private readonly Action<string> _log;
    private readonly TaskCompletionSource<bool> _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<OverlayWindow> _windows = [];
    /// <summary>Held in fields so the delegates handed to native code outlive the hooks.</summary>
    private readonly HookProc _keyboardProc, _mouseProc;
    private nint _keyboardHook, _mouseHook;
    private List<Rect> _monitors = [];
    private int _threadId;
    private int _closing;

    public PrivacyCurtain(string text, Action<PrivacyCurtain, PrivacyReason> ended, Action<string> log)
    {
        _text = text;
        _ended = ended;
        _log = log;
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
    }

    /// <summary>True once every window is up and input is locked; false when that failed, and then nothing stays up.</summary>
    public Task<bool> OpenAsync()
    {
        new Thread(Run) { IsBackground = true, Name = "privacy-curtain" }.Start();
        return _opened.Task;
    }

    /// <summary>Takes the curtain down; safe to call more than once and from any thread.</summary>
    public void Close()
    {
        Interlocked.Exchange(ref _closing, 1);
        var id = Interlocked.CompareExchange(ref _threadId, 0, 0);
        if (id != 0) PostThreadMessage((uint)id, WM_QUIT, 0, 0);
    }

    /// <summary>
    /// Grabs the top-left corner of every monitor the way a screen capture sees it. Closed means the
    /// check pattern shows there, so the windows are not excluded from capture.
    /// </summary>
    public SelfCheckResult CheckCapture()
    {
        var result = SelfCheckResult.Inconclusive;
        foreach (var monitor in _monitors)
        {
            var r = CheckCorner(monitor);
            if (r == SelfCheckResult.Closed) return r;
            if (r == SelfCheckResult.Open) result = r;
        }
        return result;
    }

    private void Run()
    {
        var opened = false;
        try
        {
            // Creates this thread's message queue, so Close can post to it from here on.
            PeekMessage(out _, 0, 0, 0, PM_NOREMOVE);
            Interlocked.Exchange(ref _threadId, (int)GetCurrentThreadId());
            if (Interlocked.CompareExchange(ref _closing, 0, 0) != 0) return;

            _monitors = EnumMonitors();
            foreach (var monitor in _monitors) _windows.Add(OverlayWindow.Create(monitor, _text));
            opened = PrivacyOverlaySequence.TryShowAll(_windows) && LockInput();
            _opened.TrySetResult(opened);
            if (!opened) return;

            SetTimer(0, 0, WatchIntervalMs, 0);
            while (GetMessage(out var msg, 0, 0, 0) > 0)
            {
                // The thread timer has no window: its messages are handled here.
                if (msg.Message == WM_TIMER && msg.Hwnd == 0) { Watch(); continue; }
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
        catch (Exception e)
        {
            _log("gizlilik: karartma hatası " + e.GetType().Name);
            if (opened) _ended(this, PrivacyReason.OperationDied);
        }
        finally
        {
            _opened.TrySetResult(false);
            if (_keyboardHook != 0) UnhookWindowsHookEx(_keyboardHook);
            if (_mouseHook != 0) UnhookWindowsHookEx(_mouseHook);
            foreach (var window in _windows) window.Destroy();
        }
    }

    private bool LockInput()
    {
        var module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
        return _keyboardHook != 0 && _mouseHook != 0;
    }

    /// <summary>Ends the curtain when the input desktop is no longer the user's, and keeps the windows on top.</summary>
    private void Watch()
    {
        if (!InputDesktopIsDefault())
        {
            _ended(this, PrivacyReason.Cancelled);
            return;
        }
        foreach (var window in _windows) window.KeepOnTop();
    }

    // Only input injected with the app's marker (the viewer's input) passes; the local user's is dropped.
    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code == HC_ACTION)
        {
            var info = Marshal.PtrToStructure<KeyboardHookInfo>(lParam);
            if ((info.Flags & LLKHF_INJECTED) == 0 || info.ExtraInfo != OwnInputMarker) return 1;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code == HC_ACTION)
        {
            var info = Marshal.PtrToStructure<MouseHookInfo>(lParam);
            if ((info.Flags & LLMHF_INJECTED) == 0 || info.ExtraInfo != OwnInputMarker) return 1;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>A user process cannot open the secure desktop (Ctrl+Alt+Del, UAC, lock screen), so a failed open counts as switched.</summary>
    private static bool InputDesktopIsDefault()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == 0) return false;
        try
        {
            var name = new char[64];
            return GetUserObjectInformation(desktop, UOI_NAME, name, name.Length * 2, out _)
                && new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }

    private static List<Rect> EnumMonitors()
    {
        var list = new List<Rect>();
        MonitorEnumProc proc = (nint _, nint _, ref Rect r, nint _) => { list.Add(r); return true; };
        EnumDisplayMonitors(0, 0, proc, 0);
        GC.KeepAlive(proc);
        return list;
    }

    private static SelfCheckResult CheckCorner(Rect monitor)
    {
        const int size = PrivacySelfCheck.PatternSize;
        var header = new BitmapInfoHeader { Size = 40, Width = size, Height = -size, Planes = 1, BitCount = 32 };
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        try
        {
            var previous = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, size, size, screen, monitor.Left, monitor.Top, SRCCOPY | CAPTUREBLT);
            SelectObject(memory, previous);
            if (!copied || bits == 0) return SelfCheckResult.Inconclusive;
            GdiFlush();
            var pixels = new byte[size * size * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return PrivacySelfCheck.Classify(size, size, true, size, size, pixels, size * 4);
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>One monitor's window. Layered at full alpha it looks opaque, while WS_EX_TRANSPARENT lets the viewer's clicks reach the windows below.</summary>
    private sealed class OverlayWindow(nint handle) : IOverlayWindow
    {
        private static readonly WndProc Proc = WindowProc;
        private static readonly ConcurrentDictionary<nint, string> Texts = new();
        private static readonly Lazy<string> ClassName = new(Register);
        private static readonly Lazy<nint> Font = new(() => CreateFont(-28, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI"));

        public static OverlayWindow Create(Rect m, string text)
        {
            var hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TRANSPARENT,
                ClassName.Value, "Rallazo", WS_POPUP, m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top, 0, 0, GetModuleHandle(null), 0);
            if (hwnd == 0) throw new Win32Exception();
            Texts[hwnd] = text;
            SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
            return new OverlayWindow(hwnd);
        }

        public bool TryExclude() => SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);

        public void Show()
        {
            ShowWindow(handle, SW_SHOWNOACTIVATE);
            KeepOnTop();
            UpdateWindow(handle);
        }

        public void KeepOnTop() => SetWindowPos(handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

        public void Destroy()
        {
            DestroyWindow(handle);
            Texts.TryRemove(handle, out _);
        }

        private static string Register()
        {
            var wc = new WndClassEx
            {
                Size = (uint)Marshal.SizeOf<WndClassEx>(),
                WndProc = Marshal.GetFunctionPointerForDelegate(Proc),
                Instance = GetModuleHandle(null),
                Background = GetStockObject(BLACK_BRUSH),
                ClassName = "RallazoPrivacyCurtain",
            };
            if (RegisterClassEx(ref wc) == 0) throw new Win32Exception();
            return wc.ClassName;
        }

        private static nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
        {
            switch (msg)
            {
                case WM_PAINT:
                    Paint(hwnd);
                    return 0;
                case WM_CLOSE:
                    // Only the curtain closes its windows.
                    return 0;
                default:
                    return DefWindowProc(hwnd, msg, wParam, lParam);
            }
        }

        private static void Paint(nint hwnd)
        {
            var hdc = BeginPaint(hwnd, out var ps);
            try
            {
                GetClientRect(hwnd, out var client);
                FillRect(hdc, ref client, GetStockObject(BLACK_BRUSH));
                // The pattern PrivacySelfCheck looks for: seen here, but absent from any capture.
                var cell = PrivacySelfCheck.PatternSize / 2;
                for (var cy = 0; cy < 2; cy++)
                for (var cx = 0; cx < 2; cx++)
                {
                    var (r, g, b) = PrivacySelfCheck.CellColor(cx, cy);
                    var brush = CreateSolidBrush(r | (uint)g << 8 | (uint)b << 16);
                    var square = new Rect { Left = cx * cell, Top = cy * cell, Right = (cx + 1) * cell, Bottom = (cy + 1) * cell };
                    FillRect(hdc, ref square, brush);
                    DeleteObject(brush);
                }
                var text = Texts.GetValueOrDefault(hwnd, "");
                SelectObject(hdc, Font.Value);
                SetTextColor(hdc, 0xFFFFFF);
                SetBkMode(hdc, TRANSPARENT);
                var width = Math.Min(client.Right - 80, 960);
                var box = new Rect { Right = width };
                DrawText(hdc, text, -1, ref box, DT_CENTER | DT_WORDBREAK | DT_NOPREFIX | DT_CALCRECT);
                // Centred on the monitor.
                var left = (client.Right - width) / 2;
                var top = (client.Bottom - box.Bottom) / 2;
                box = new Rect { Left = left, Top = top, Right = left + width, Bottom = top + box.Bottom };
                DrawText(hdc, text, -1, ref box, DT_CENTER | DT_WORDBREAK | DT_NOPREFIX);
            }
            finally { EndPaint(hwnd, ref ps); }
        }
    }

    private const uint WM_QUIT = 0x0012, WM_TIMER = 0x0113, WM_PAINT = 0x000F, WM_CLOSE = 0x0010;
    private const uint PM_NOREMOVE = 0;
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, HC_ACTION = 0;
    private const uint LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
        WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    private const uint LWA_ALPHA = 0x2;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const int SW_SHOWNOACTIVATE = 4;
    private const nint HWND_TOPMOST = -1;
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
    private const int BLACK_BRUSH = 4, TRANSPARENT = 1;
    private const uint DT_CENTER = 0x1, DT_WORDBREAK = 0x10, DT_CALCRECT = 0x400, DT_NOPREFIX = 0x800;
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    private delegate nint HookProc(int code, nint wParam, nint lParam);
    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect rect, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookInfo { public uint VkCode, ScanCode, Flags, Time; public nuint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookInfo { public int X, Y; public uint MouseData, Flags, Time; public nuint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        public nint Hdc; public bool Erase; public Rect Paint; public bool Restore, IncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size; public int Width, Height; public ushort Planes, BitCount;
        public uint Compression, SizeImage; public int XPelsPerMeter, YPelsPerMeter; public uint ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size, Style; public nint WndProc; public int ClsExtra, WndExtra;
        public nint Instance, Icon, Cursor, Background; public string? MenuName; public string ClassName; public nint IconSm;
    }

    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern nuint SetTimer(nint hwnd, nuint id, uint elapse, nint proc);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint obj, int index, [Out] char[] info, int length, out int needed);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool UpdateWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern nint BeginPaint(nint hwnd, out PaintStruct ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint hwnd, ref PaintStruct ps);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern int FillRect(nint hdc, ref Rect rect, nint brush);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawText(nint hdc, string text, int count, ref Rect rect, uint format);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint hdc, uint color);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint hdc, int mode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFont(int height, int width, int escapement, int orientation, int weight, uint italic,
        uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
}
