using System.Security.Cryptography;

namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Rebuilds a cursor shape's colour pixels from its masks. This is pure byte arithmetic with no GDI, so it
/// can be unit-tested on any host. Buffers are top-down BGRA.
/// İmleç maskelerinden BGRA bitmap üretir ve şekil kimliğini hesaplar.
/// </summary>
internal static class CursorBitmap
{
    /// <summary>
    /// A mono cursor. The mask holds the AND image above the XOR image, each <paramref name="height"/> rows
    /// tall, 4 bytes per pixel. AND=0/XOR=0 gives opaque black and AND=0/XOR=1 gives opaque white. AND=1
    /// leaves the screen pixel as it is, which a remote client cannot do, so the pixel is transparent there.
    /// mask has 4 bytes per pixel, AND rows first and then XOR rows, so it needs width * height * 8
    /// bytes. Only the first byte of each pixel is read.
    /// </summary>
    public static byte[] FromMonochrome(ReadOnlySpan<byte> mask, int width, int height)
    {
        // The buffer starts all zero, so skipped pixels stay fully transparent.
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var p = (y * width + x) * 4;
                var and = mask[p] != 0;
                // The XOR image starts height rows further down. For 32x32, the XOR byte of pixel
                // (0,0) is at 32 * 32 * 4 = 4096. mask needs width * height * 8 bytes.
                var xor = mask[((y + height) * width + x) * 4] != 0;
                // AND set with XOR clear stays all zero, which is transparent. AND clear is opaque
                // black, or white when XOR is set. AND and XOR both set is drawn opaque black.
                if (and && !xor) continue;
                // AND=1 with XOR=1 (invert the screen) cannot be reproduced either and becomes
                // opaque black.
                var v = (byte)(!and && xor ? 255 : 0);
                bgra[p] = v;
                bgra[p + 1] = v;
                bgra[p + 2] = v;
                bgra[p + 3] = 255;
            }
        }
        return bgra;
    }

    /// <summary>
    /// A colour cursor. When it has a real alpha channel, the pixels are used as they are. When the alpha
    /// channel is all zero, the AND mask decides which pixels are opaque.
    /// color and andMask both use 4 bytes per pixel. The result is a copy, so the input is never
    /// changed.
    /// </summary>
    public static byte[] FromColor(ReadOnlySpan<byte> color, ReadOnlySpan<byte> andMask, int width, int height)
    {
        var count = width * height * 4;
        // color needs at least width * height * 4 bytes. The copy leaves the caller's buffer
        // untouched.
        var bgra = color[..count].ToArray();

        // Birçok uygulama alfa kanalını tanımlamaz (0 kalır); bu durumda saydamlık AND
        // maskesinden alınır, kalan pikseller opak gösterilir.
        // One non-zero alpha byte anywhere is enough to use the alpha channel as it is.
        for (var i = 3; i < count; i += 4)
            if (bgra[i] != 0) return bgra; // a real alpha channel — nothing more to reconstruct

        // Reached only when every alpha byte is zero.
        for (var i = 0; i < count; i += 4)
        {
            // The AND mask is read at the same 4-bytes-per-pixel stride as the colour data, so it
            // must be just as long.
            if (andMask[i] != 0)
            {
                bgra[i] = 0;
                bgra[i + 1] = 0;
                bgra[i + 2] = 0;
                bgra[i + 3] = 0;
            }
            else
            {
                bgra[i + 3] = 255;
            }
        }
        return bgra;
    }

    /// <summary>
    /// A stable identifier for the shape: the first 12 bytes of a SHA-256 over the hotspot, the dimensions
    /// and the pixels, as lower-case hex.
    /// Değişmeyen şekil her seferinde aynı kimliği alır.
    /// </summary>
    public static string ComputeId(int hotspotX, int hotspotY, int width, int height, ReadOnlySpan<byte> bgra)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Four ints in machine byte order, 4 bytes each.
        Span<byte> header = stackalloc byte[16];
        BitConverter.TryWriteBytes(header[..4], hotspotX);
        BitConverter.TryWriteBytes(header[4..8], hotspotY);
        BitConverter.TryWriteBytes(header[8..12], width);
        BitConverter.TryWriteBytes(header[12..], height);
        hash.AppendData(header);
        hash.AppendData(bgra);
        // 12 bytes give 24 hex characters. A moved hotspot changes the id even when the pixels are
        // identical.
        // The first 12 hash bytes give a 24-character lowercase id. The same pixels with a
        // different hotspot or size get a different id.
        return Convert.ToHexString(hash.GetHashAndReset(), 0, 12).ToLowerInvariant();
    }
}
