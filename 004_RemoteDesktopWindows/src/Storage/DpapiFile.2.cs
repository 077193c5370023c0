using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Değeri JSON olarak DPAPI ile şifreleyip geçici dosya üzerinden yazar ve geri okur.
/// </summary>
internal static class DpapiFile
{
    /// <summary>
    /// Read must use the same scope, or decryption fails and Read returns default.
    /// </summary>
    public static void Write<T>(string path, T value, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        var encrypted = ProtectedData.Protect(bytes, optionalEntropy: null, scope);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file is written beside the target and then swapped in, so a failed write leaves the
        // previous file whole.
        var tempPath = $"{path}.tmp";
        File.WriteAllBytes(tempPath, encrypted);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Returns default for a missing, undecryptable or malformed file. Other IO errors propagate.
    /// </summary>
    public static T? Read<T>(string path, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            var encrypted = File.ReadAllBytes(path);
            var decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope);
            return JsonSerializer.Deserialize<T>(decrypted);
        }
        catch (CryptographicException)
        {
            // Başka bir hesapta ya da makinede şifrelenmiş dosya çözülemez; kayıt yok sayılır.
            return default;
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
