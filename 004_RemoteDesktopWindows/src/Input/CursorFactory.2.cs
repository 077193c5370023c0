using RemoteDesktop.Core.Capture;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Gelen BGRA verisi ve ipucu noktasından gerçek bir Windows imleci oluşturur.
/// </summary>
public static class CursorFactory
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICONINFO
    {
        [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("user32.dll")] static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(ref ICONINFO iconInfo);
    [DllImport("user32.dll")] static extern bool DestroyCursor(nint hCursor);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint hObject);
    [DllImport("gdi32.dll")] static extern nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[]? bits);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER header, uint usage, out nint bits, nint section, uint offset);

    /// <summary>
    /// Owns the cursor and destroys it on release, so callers must dispose the returned handle.
    /// </summary>
    sealed class CursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public CursorHandle(nint handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle() => DestroyCursor(handle);
    }

    /// Şekil geçersizse ya da imleç oluşturulamazsa null döner.
    public static SafeHandle? Create(CursorShape shape)
    {
        if (!shape.IsWellFormed)
        {
            return null;
        }

        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = shape.Width,
            // Negatif yükseklik üstten aşağı sırayı belirtir — gelen satır sırasıyla aynı.
            biHeight = -shape.Height,
            biPlanes = 1,
            biBitCount = 32
        };

        // The screen DC is needed only to create the DIB section, so it is released right away.
        var screenDc = GetDC(System.IntPtr.Zero);
        var color = CreateDIBSection(screenDc, ref header, 0 /* DIB_RGB_COLORS */, out var colorBits, System.IntPtr.Zero, 0);
        ReleaseDC(System.IntPtr.Zero, screenDc);

        if (color == System.IntPtr.Zero)
        {
            return null;
        }

        // Renkli imleçte saydamlık alfa kanalından gelir; AND maskesi sıfırlarla doldurulur.
        var zeros = new byte[(shape.Width + 15) / 16 * 2 * shape.Height];
        // Monochrome rows are padded to 16 bits. For example, width 20 gives 4 bytes per row, so
        // 32 rows need 128 bytes.
        var mask = CreateBitmap(shape.Width, shape.Height, 1, 1, zeros);

        try
        {
            if (mask == System.IntPtr.Zero)
            {
                return null;
            }

            // colorBits points into the DIB section's own memory and is filled top-down, matching
            // the header.
            Marshal.Copy(shape.Bgra, 0, colorBits, shape.Bgra.Length);

            var info = new ICONINFO { fIcon = false, xHotspot = shape.HotspotX, yHotspot = shape.HotspotY, hbmMask = mask, hbmColor = color };
            var icon = CreateIconIndirect(ref info);

            // The cursor is returned only as a handle the caller owns. A zero handle becomes null.
            return icon == System.IntPtr.Zero ? null : new CursorHandle(icon);
        }
        finally
        {
            // The cursor keeps its own copies of both bitmaps, so they are deleted here whether or
            // not it was created.
            DeleteObject(color);
            if (mask != System.IntPtr.Zero)
            {
                DeleteObject(mask);
            }
        }
    }
}
