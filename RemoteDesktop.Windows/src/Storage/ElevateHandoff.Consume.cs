namespace RemoteDesktop.Windows.Storage;

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

/// <summary>Kaydı tek atımlık okuyan yarı: dosya açılır, denetlenir, silinmek üzere işaretlenir ve okunur.</summary>
public sealed partial class ElevateHandoff
{
	/// <summary>
	/// Kaydı okur ve siler. Dosya yoksa, klasörse, yolu başka bir yere yönlendiriliyorsa ya da
	/// okunamıyorsa null döner.
	/// </summary>
	private Record? Consume()
	{
		// FILE_FLAG_OPEN_REPARSE_POINT opens a link itself, never its target, so the checks and the
		// delete below act on the entry at _path.
		using SafeFileHandle handle = CreateFileW(_path, GenericRead | DeleteAccess, ShareRead | ShareDelete,
			0, OpenExisting, FileFlagOpenReparsePoint, 0);
		if (handle.IsInvalid) {
			return null;
		}

		if (!GetFileInformationByHandle(handle, out ByHandleFileInformation info)
			|| (info.Attributes & FileAttributeDirectory) != 0) {
			return null;
		}

		// A parent folder redirected elsewhere leaves the file where it is: deleting it would act on
		// a path the caller did not name.
		if (!FinalPathMatches(handle)) {
			return null;
		}

		// From here the record is consumed: the file goes when the handle closes, whatever follows.
		byte delete = 1;
		if (!SetFileInformationByHandle(handle, FileDispositionInfo, ref delete, sizeof(byte))) {
			return null;
		}

		// A link, a second name for the file or an oversized file is refused, not read.
		if ((info.Attributes & FileAttributeReparsePoint) != 0 || info.NumberOfLinks != 1
			|| info.SizeHigh != 0 || info.SizeLow > MaxBytes) {
			return null;
		}

		try {
			using var stream = new FileStream(handle, FileAccess.Read);
			var bytes = new byte[info.SizeLow];
			stream.ReadExactly(bytes);
			byte[] plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
			return JsonSerializer.Deserialize<Record>(plain);
		}
		catch (Exception e) when (e is IOException or CryptographicException or JsonException) {
			return null;
		}
	}
}
