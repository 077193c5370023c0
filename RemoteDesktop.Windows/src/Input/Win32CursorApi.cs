using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// The Win32 side of <see cref="ICursorApi"/>: the current cursor (GetCursorInfo), its image read back
/// from its bitmaps (GetIconInfo, GetDIBits) and turned into a <see cref="CursorShape"/> by
/// <see cref="CursorBitmap"/>, and the system cursors (LoadCursor, SetSystemCursor).
/// </summary>
internal sealed class Win32CursorApi : ICursorApi
{
    private const uint CURSOR_SHOWING = 0x1;
    private const uint DIB_RGB_COLORS = 0;
    private const uint SPI_SETCURSORS = 0x0057;
    private const int BlankSize = 32;

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public uint flags;
        public nint hCursor;
        public int x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    /// <summary>Header plus room for a colour table, which GetDIBits may write.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public CursorFactory.BITMAPINFOHEADER bmiHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public uint[] bmiColors;
    }

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icon, out CursorFactory.ICONINFO info);
    [DllImport("user32.dll")] private static extern nint LoadCursorW(nint instance, nint name);
    [DllImport("user32.dll")] private static extern bool SetSystemCursor(nint cursor, uint id);
    [DllImport("user32.dll")] private static extern bool DestroyCursor(nint cursor);
    [DllImport("user32.dll")]
    private static extern nint CreateCursor(nint instance, int xHotspot, int yHotspot, int width, int height, byte[] andPlane, byte[] xorPlane);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfoW(uint action, uint param, nint value, uint winIni);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("gdi32.dll")] private static extern int GetObjectW(nint obj, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFO info, uint usage);

    public (bool Visible, nint Handle) GetCurrent()
    {
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref info)) return (false, 0);
        return ((info.flags & CURSOR_SHOWING) != 0, info.hCursor);
    }

    /// <summary>The cursor's image as a shape; an empty (not well-formed) shape when it cannot be read.</summary>
    public CursorShape ReadShape(nint handle)
    {
        if (!GetIconInfo(handle, out var icon)) return new CursorShape();
        var dc = GetDC(0);
        try
        {
            byte[]? bgra;
            int width, height;
            if (icon.hbmColor != 0)
            {
                // A colour cursor: colour image plus an AND mask of the same size.
                if (!Size(icon.hbmColor, out width, out height)) return new CursorShape();
                var color = ReadBits(dc, icon.hbmColor, width, height);
                var mask = ReadBits(dc, icon.hbmMask, width, height);
                bgra = color is null || mask is null ? null : CursorBitmap.FromColor(color, mask, width, height);
            }
            else
            {
                // A monochrome cursor: one bitmap twice as tall, the AND image above the XOR image.
                if (!Size(icon.hbmMask, out width, out var doubleHeight)) return new CursorShape();
                height = doubleHeight / 2;
                var mask = ReadBits(dc, icon.hbmMask, width, doubleHeight);
                bgra = mask is null ? null : CursorBitmap.FromMonochrome(mask, width, height);
            }
            if (bgra is null) return new CursorShape();
            return new CursorShape
            {
                Id = CursorBitmap.ComputeId(icon.xHotspot, icon.yHotspot, width, height, bgra),
                Width = width,
                Height = height,
                HotspotX = icon.xHotspot,
                HotspotY = icon.yHotspot,
                Bgra = bgra,
            };
        }
        finally
        {
            ReleaseDC(0, dc);
            // GetIconInfo hands over copies of both bitmaps; they are the caller's to delete.
            if (icon.hbmColor != 0) DeleteObject(icon.hbmColor);
            if (icon.hbmMask != 0) DeleteObject(icon.hbmMask);
        }
    }

    private static bool Size(nint bitmap, out int width, out int height)
    {
        width = height = 0;
        if (bitmap == 0 || GetObjectW(bitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return false;
        width = bm.bmWidth;
        height = bm.bmHeight;
        return width > 0 && height > 0;
    }

    /// <summary>
    /// The bitmap as 32-bit top-down pixels, 4 bytes each. A 1-bit mask comes out as black (0) and
    /// white (255) pixels, which is what <see cref="CursorBitmap"/> reads.
    /// </summary>
    private static byte[]? ReadBits(nint dc, nint bitmap, int width, int height)
    {
        var info = new BITMAPINFO
        {
            bmiHeader = new CursorFactory.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<CursorFactory.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
            },
            bmiColors = new uint[256],
        };
        var bits = new byte[width * height * 4];
        return GetDIBits(dc, bitmap, 0, (uint)height, bits, ref info, DIB_RGB_COLORS) == height ? bits : null;
    }

    public nint GetSystemCursor(int id) => LoadCursorW(0, id);

    /// <summary>Replaces system cursor <paramref name="id"/> with a fully transparent one.</summary>
    public bool HideSystemCursor(int id)
    {
        // AND bits 1 and XOR bits 0 leave the screen untouched: an invisible cursor.
        var andPlane = new byte[BlankSize * BlankSize / 8];
        Array.Fill(andPlane, (byte)0xFF);
        var xorPlane = new byte[BlankSize * BlankSize / 8];
        var blank = CreateCursor(0, 0, 0, BlankSize, BlankSize, andPlane, xorPlane);
        if (blank == 0) return false;
        // SetSystemCursor takes ownership and destroys the cursor it was given; only a failed call
        // leaves it to be destroyed here.
        if (SetSystemCursor(blank, (uint)id)) return true;
        DestroyCursor(blank);
        return false;
    }

    /// <summary>Reloads the user's cursor scheme, undoing every SetSystemCursor.</summary>
    public bool RestoreSystemCursors() => SystemParametersInfoW(SPI_SETCURSORS, 0, 0, 0);
}
