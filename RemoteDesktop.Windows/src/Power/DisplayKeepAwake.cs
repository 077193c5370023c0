using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Power;

/// <summary>
/// Oturum sürerken ekranın kapanmasını ve makinenin uykuya geçmesini engeller. Süreç geneli bir güç
/// isteği kullanılır (iş parçacığına bağlı değildir); ilk <see cref="Acquire"/> isteği açar, son
/// bırakma kapatır.
/// </summary>
public sealed class DisplayKeepAwake
{
    public static DisplayKeepAwake Shared { get; } = new();

    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;

    private readonly object _lock = new();
    private int _count;
    private nint _request;

    /// <summary>İsteği bir sayaçla tutar; dönen nesne birden çok kez bırakılsa da bir kez sayılır.</summary>
    public IDisposable Acquire()
    {
        lock (_lock)
        {
            if (_count++ == 0) _request = Create();
        }
        return new Lease(this);
    }

    private void Release()
    {
        lock (_lock)
        {
            if (--_count > 0 || _request == 0) return;
            PowerClearRequest(_request, PowerRequestDisplayRequired);
            PowerClearRequest(_request, PowerRequestSystemRequired);
            CloseHandle(_request);
            _request = 0;
        }
    }

    /// <summary>A failed request leaves the session running without the guard (0 is kept).</summary>
    private static nint Create()
    {
        var reason = new ReasonContext
        {
            Version = PowerRequestContextVersion,
            Flags = PowerRequestContextSimpleString,
            SimpleReasonString = "Rallazo: uzak masaüstü oturumu",
        };
        var h = PowerCreateRequest(ref reason);
        if (h == 0 || h == -1) return 0;
        PowerSetRequest(h, PowerRequestDisplayRequired);
        PowerSetRequest(h, PowerRequestSystemRequired);
        return h;
    }

    private sealed class Lease(DisplayKeepAwake owner) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release();
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
