namespace RemoteDesktop.Windows.Input;

/// <summary>
/// İmleç maskelerinden BGRA bitmap üretir ve şekil kimliğini hesaplar.
/// </summary>
internal static class CursorBitmap
{
    /// <summary>
    /// mask has 4 bytes per pixel, AND rows first and then XOR rows, so it needs width * height * 8
    /// bytes. Only the first byte of each pixel is read.
    /// </summary>
    public static byte[] FromMonochrome(ReadOnlySpan<byte> mask, int width, int height)
    {
        var result = new byte[width * height * 4];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = (y * width + x) * 4;
                var inAnd = mask[index] != 0;
                var inXor = mask[((y + height) * width + x) * 4] != 0;

                // AND set with XOR clear stays all zero, which is transparent. AND clear is opaque
                // black, or white when XOR is set. AND and XOR both set is drawn opaque black.
                if (!inAnd || inXor)
                {
                    var value = (!inAnd && inXor) ? (byte)0xFF : (byte)0;
                    result[index] = value;
                    result[index + 1] = value;
                    result[index + 2] = value;
                    result[index + 3] = 0xFF;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// color and andMask both use 4 bytes per pixel. The result is a copy, so the input is never
    /// changed.
    /// </summary>
    public static byte[] FromColor(ReadOnlySpan<byte> color, ReadOnlySpan<byte> andMask, int width, int height)
    {
        var length = width * height * 4;
        var bitmap = color.Slice(0, length).ToArray();

        // Birçok uygulama alfa kanalını tanımlamaz (0 kalır); bu durumda saydamlık AND
        // maskesinden alınır, kalan pikseller opak gösterilir.
        for (var alpha = 3; alpha < length; alpha += 4)
        {
            if (bitmap[alpha] != 0)
            {
                return bitmap;
            }
        }

        // Reached only when every alpha byte is zero.
        for (var index = 0; index < length; index += 4)
        {
            if (andMask[index] != 0)
            {
                bitmap[index] = 0;
                bitmap[index + 1] = 0;
                bitmap[index + 2] = 0;
                bitmap[index + 3] = 0;
            }
            else
            {
                bitmap[index + 3] = 0xFF;
            }
        }

        return bitmap;
    }

    // Değişmeyen şekil her seferinde aynı kimliği alır.
    public static string ComputeId(int hotspotX, int hotspotY, int width, int height, ReadOnlySpan<byte> bgra)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);

        // Four ints in machine byte order, 4 bytes each.
        Span<byte> prefix = stackalloc byte[16];
        BitConverter.TryWriteBytes(prefix[..4], hotspotX);
        BitConverter.TryWriteBytes(prefix[4..8], hotspotY);
        BitConverter.TryWriteBytes(prefix[8..12], width);
        BitConverter.TryWriteBytes(prefix[12..], height);
        hash.AppendData(prefix);
        hash.AppendData(bgra);

        // The first 12 hash bytes give a 24-character lowercase id. The same pixels with a
        // different hotspot or size get a different id.
        return Convert.ToHexString(hash.GetHashAndReset(), 0, 12).ToLowerInvariant();
    }
}
