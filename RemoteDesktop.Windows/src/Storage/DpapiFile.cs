namespace RemoteDesktop.Windows.Storage;

using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// DPAPI ile korunmuş, küçük bir dosyayı okur ve yazar. Değer JSON olarak serileştirilir, ardından
/// DPAPI ile şifrelenir ve ham baytlar olarak saklanır.
/// Değeri JSON olarak DPAPI ile şifreleyip geçici dosya üzerinden yazar ve geri okur.
/// </summary>
internal static class DpapiFile
{
    /// <summary>
    /// Read must use the same scope, or decryption fails and Read returns default.
    /// </summary>
    /// <param name="security">
    /// Dosya oluşturulurken takılacak DACL. <c>null</c> ise klasörden devralınan varsayılan ACL kullanılır.
    /// </param>
    public static void Write<T>(string path, T value,
		DataProtectionScope scope = DataProtectionScope.CurrentUser,
		FileSecurity? security = null)
    {
		// Serialization and encryption finish before anything touches the disk, so if either
		// fails, no file is left behind.
		byte[] protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, scope);

		// Dizin oluşturulmadan önce, ayrıcalıklı süreçte yolun bir bağlantı (reparse point) üzerinden
		// yönlendirilmediği denetlenir.
		string? dir = Path.GetDirectoryName(path);

		if (!string.IsNullOrEmpty(dir))
        {
			EnsureNotRedirected(dir, Environment.IsPrivilegedProcess);
		}

		if (!string.IsNullOrEmpty(dir))
        {
			Directory.CreateDirectory(dir);
		}

		// Geçici dosya önce ACL'siyle birlikte oluşturulur, ardından hedefin üzerine taşınır.
		// The file is written beside the target and then swapped in, so a failed write leaves the
		// previous file whole.
		string tmp = NewTempPath(path);

		// CreateNew fails on an existing temp path rather than reusing it.
		FileStream stream = CreateNew(tmp, security);

		try {
			// The stream is closed before the move because it was opened with FileShare.None.
			using (stream) {
				stream.Write(protectedBytes);
			}
			// The temp file sits in the same directory as the target, so this is a rename that
			// replaces the old file in one step. A reader sees the old bytes or the new bytes,
			// never a half-written file.
			File.Move(tmp, path, overwrite: true);
		}
		catch {
			// Geçici dosya geride kalmasın; silme hatası yutulur.
			try { File.Delete(tmp); } catch (Exception) { }
			throw;
		}
    }

	/// <summary>
	/// Ayrıcalıklı süreçte, <paramref name="directory"/> ya da üst klasörlerinden biri bir bağlantı
	/// noktasıysa yazımı reddeder.
	/// </summary>
	/// <param name="directory">Denetlenen klasör.</param>
	/// <param name="privileged">Yönetici yetkili bir süreçten mi çalışılıyor; değilse denetim yapılmaz.</param>
	internal static void EnsureNotRedirected(string directory, bool privileged)
	{
		if (privileged && ReparsePoints.AnyInChain(directory)) {
			throw new IOException(
				"Yazım reddedildi: " + directory + " (ya da üst klasörü) bir bağlantı (reparse point).");
		}
	}

	/// <summary>
	/// <paramref name="path"/> ile aynı dizinde, tahmin edilemez ve <c>.tmp</c> ile biten bir yol.
	/// </summary>
	internal static string NewTempPath(string path) => path + "." + Path.GetRandomFileName() + ".tmp";

	private static FileStream CreateNew(string path, FileSecurity? security) =>
		security is null
			? new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)
			// CreateNew: dosya zaten varsa açılış başarısız olur.
			: new FileInfo(path).Create(
				FileMode.CreateNew,
				FileSystemRights.Write,
				FileShare.None,
				bufferSize: 4096,
				options: FileOptions.None,
				fileSecurity: security);

	/// <summary>
	/// Dosyayı okur; dosya yoksa, şifresi çözülemiyorsa ya da içerik geçerli JSON değilse <c>default</c> döner.
	/// Returns default for a missing, undecryptable or malformed file. Other IO errors propagate.
	/// </summary>
	/// <param name="path">Okunan dosyanın tam yolu.</param>
	/// <param name="scope">Şifre çözmede kullanılan DPAPI kapsamı.</param>
	public static T? Read < T > (string path, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
		if (!File.Exists(path)) {
			return default;
		}

		try {
			byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, scope);
			return JsonSerializer.Deserialize < T > (plain);
		}
		catch (CryptographicException) {
			// Bytes protected by another user, another machine or another scope, and damaged
			// bytes, are all treated as an absent file. I/O errors from ReadAllBytes are not
			// caught here.
			// Başka bir hesapta ya da makinede şifrelenmiş dosya çözülemez; kayıt yok sayılır.
			return default;
		}
		catch (JsonException) {
			return default;
		}
    }
}
