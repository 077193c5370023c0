using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Turns a <see cref="CursorShape"/> into an <c>HCURSOR</c> with <c>CreateIconIndirect</c>. The colour
/// image is a 32-bit top-down DIB section, so the shape's alpha channel is kept, and the AND mask is left
/// empty.
/// Gelen BGRA verisi ve ipucu noktasından gerçek bir Windows imleci oluşturur.
/// </summary>
public static class CursorFactory
{
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("user32.dll")] private static extern IntPtr CreateIconIndirect(ref ICONINFO iconInfo);
    [DllImport("user32.dll")] private static extern bool DestroyCursor(IntPtr hCursor);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, byte[]? bits);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);

    /// <remarks>The returned handle owns the <c>HCURSOR</c> and releases it once, with
    /// <c>DestroyCursor</c>.
    /// Şekil geçersizse ya da imleç oluşturulamazsa null döner.</remarks>
    public static SafeHandle? Create(CursorShape shape)
    {
        // A malformed shape returns null before any GDI object exists.
        if (!shape.IsWellFormed) return null;

        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = shape.Width,
            // Negatif yükseklik üstten aşağı sırayı belirtir — gelen satır sırasıyla aynı.
            biHeight = -shape.Height, // negative = rows stored top-down, as the protocol sends them
            biPlanes = 1,
            biBitCount = 32,
        };

        // The colour image: top-down, with the real alpha in the 4th byte.
        var dc = GetDC(IntPtr.Zero);
        // Usage 0 is DIB_RGB_COLORS. bits points into memory owned by the section and is valid
        // only until DeleteObject(color).
        var color = CreateDIBSection(dc, ref header, 0, out var bits, IntPtr.Zero, 0);
        // The screen DC is needed only to create the section, so it is released straight away.
        // The screen DC is needed only to create the DIB section, so it is released right away.
        ReleaseDC(IntPtr.Zero, dc);
        // Nothing else has been allocated yet, so returning here leaves nothing to free.
        if (color == IntPtr.Zero) return null;

        // An empty AND mask: the colour image carries all of its transparency in its own alpha channel.
        // Renkli imleçte saydamlık alfa kanalından gelir; AND maskesi sıfırlarla doldurulur.
        var and = new byte[((shape.Width + 15) / 16 * 2) * shape.Height];
        // CreateBitmap rows are padded to 16 bits. Width 20 needs (20 + 15) / 16 * 2 = 4 bytes per
        // row.
        // Monochrome rows are padded to 16 bits. For example, width 20 gives 4 bytes per row, so
        // 32 rows need 128 bytes.
        var mask = CreateBitmap(shape.Width, shape.Height, planes: 1, bitsPerPixel: 1, and);

        try
        {
            if (mask == IntPtr.Zero) return null;

            // The whole BGRA array is copied, so its length must not exceed width * height * 4.
            // bits points into the DIB section's own memory and is filled top-down, matching
            // the header.
            Marshal.Copy(shape.Bgra, 0, bits, shape.Bgra.Length);

            // fIcon false makes this a cursor, so the hotspot fields are used.
            var info = new ICONINFO
            {
                fIcon = false,
                xHotspot = shape.HotspotX,
                yHotspot = shape.HotspotY,
                hbmMask = mask,
                hbmColor = color,
            };
            var cursor = CreateIconIndirect(ref info);
            // Ownership passes to the handle. Callers dispose it instead of destroying the cursor
            // themselves.
            // The cursor is returned only as a handle the caller owns. A zero handle becomes null.
            return cursor == IntPtr.Zero ? null : new CursorHandle(cursor);
        }
        finally
        {
            // The icon copies both bitmaps, so these were only ever scratch space.
            // The cursor keeps its own copies of both bitmaps, so they are deleted here whether or
            // not it was created.
            DeleteObject(color);
            // mask is zero when CreateBitmap failed. color is always non-zero by this point.
            if (mask != IntPtr.Zero) DeleteObject(mask);
        }
    }

    /// <summary>
    /// Owns the cursor and destroys it on release, so callers must dispose the returned handle.
    /// </summary>
    private sealed class CursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public CursorHandle(IntPtr handle) : base(ownsHandle: true) => SetHandle(handle);

        protected override bool ReleaseHandle() => DestroyCursor(handle);
    }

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
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;

        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }
}
