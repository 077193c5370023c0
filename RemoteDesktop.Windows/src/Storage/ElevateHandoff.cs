namespace RemoteDesktop.Windows.Storage;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using RemoteDesktop.Core.Auth;

/// <summary>
/// Bekleyen oturumun şifresini yükseltilmiş sürece devreden, DPAPI (kullanıcı kapsamı) ile korunan
/// tek atımlık dosya.
/// </summary>
public sealed partial class ElevateHandoff
{
	/// <summary>
	/// Kaydın yazıldığı andan itibaren şifrenin geçerli kaldığı süre.
	/// </summary>
	public static readonly TimeSpan Validity = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Okunacak dosyanın en büyük boyutu.
	/// </summary>
	private const int MaxBytes = 65536;

	private readonly string _path;
	private readonly Func < DateTimeOffset > _now;

	/// <param name="path">Dosya yolu (sınama için); verilmezse AppDataFolder.File("elevate-handoff.bin").</param>
	/// <param name="now">Saat kaynağı; verilmezse <see cref="DateTimeOffset.UtcNow"/>.</param>
	public ElevateHandoff(string? path = null, Func < DateTimeOffset >? now = null)
	{
		_path = path ?? AppDataFolder.File("elevate-handoff.bin");
		// The same clock stamps the record on write and measures its age on take, so a test clock
		// controls expiry.
		_now = now ?? (() => DateTimeOffset.UtcNow);
	}

	/// <param name="password">Bekleyen oturumun şifresi.</param>
	public void Write(string password) => DpapiFile.Write(
		_path,
		new Record(password, _now()),
		DataProtectionScope.CurrentUser,
		security: null);

	/// <summary>Kaydı tüketir; yalnız <paramref name="accept"/> doğruysa, şifre biçimi geçerliyse ve süresi dolmamışsa şifreyi döner.</summary>
	/// <param name="accept">Onay verildi mi; değilse kayıt yine tüketilir ama null döner.</param>
	public string? TakePassword(bool accept = true)
	{
		// The record is consumed before any check, so a declined, malformed or expired password
		// never stays on disk for a second try.
		Record? record = Consume();

		if (!accept || record is null || !SessionPassword.IsWellFormed(record.Password)) {
			return null;
		}

		// Gelecek tarihli ya da Validity'den eski bir kayıt geçersizdir.
		TimeSpan age = _now() - record.WrittenAt;
		// A record exactly 5 minutes old is still returned, but one 5 minutes and 1 second old is
		// not. A negative age means the record is dated after the current clock.
		return age < TimeSpan.Zero || age > Validity ? null : record.Password;
	}

	/// <summary>Kalmış olabilecek dosyayı siler; hatalar yutulur.</summary>
	public void Delete()
	{
		try {
			File.Delete(_path);
		}
		catch (Exception) {
		}
	}

	/// <summary>
	/// Açılan tutamağın gerçek yolunun beklenen dosya yoluyla (uzun ad biçiminde) eşleşip eşleşmediği.
	/// </summary>
	private bool FinalPathMatches(SafeFileHandle handle)
	{
		var buffer = new char[1024];
		uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, flags: 0);

		// When the buffer is too small, the return value is the size it would need, so 1024 or
		// more counts as a failure and is not read truncated.
		if (length is 0 || length >= (uint)buffer.Length) {
			return false;
		}

		string final = new(buffer, 0, (int)length);

		// GetFinalPathNameByHandleW yolu \\?\ önekiyle döner.
		if (!final.StartsWith(@"\\?\", StringComparison.Ordinal)) {
			return false;
		}

		// Beklenen yoldaki kısa adlar (ör. SYSTEM~1) uzun biçime çevrilerek karşılaştırılır.
		string record = Path.GetFullPath(_path);
		var longBuffer = new char[1024];
		uint longLength = GetLongPathNameW(record, longBuffer, (uint)longBuffer.Length);

		// GetLongPathNameW returns 0 when the path does not exist, and the full path is then
		// compared as it is.
		string expected = longLength > 0 && longLength < (uint)longBuffer.Length
			? new(longBuffer, 0, (int)longLength)
			: record;

		// This skips the four characters of the \\?\ prefix, so \\?\C:\ProgramData\x.bin is
		// compared as C:\ProgramData\x.bin, ignoring case.
		return final.AsSpan(4).Equals(expected, StringComparison.OrdinalIgnoreCase);
	}

	private sealed record Record(string Password, DateTimeOffset WrittenAt);

	/// <summary>
	/// Pack = 4 puts CreationTime at offset 4 and gives the 52-byte native layout. Default
	/// alignment would move each ulong to an 8-byte boundary and shift every later field.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct ByHandleFileInformation
	{
		public uint Attributes;
		public ulong CreationTime;
		public ulong LastAccessTime;
		public ulong LastWriteTime;
		public uint VolumeSerialNumber;
		public uint SizeHigh;
		public uint SizeLow;
		public uint NumberOfLinks;
		public uint IndexHigh;
		public uint IndexLow;
	}

	private const uint GenericRead = 0x8000_0000;
	private const uint DeleteAccess = 0x0001_0000;
	private const uint ShareRead = 0x1;
	private const uint ShareDelete = 0x4;
	private const uint OpenExisting = 3;
	private const uint FileFlagOpenReparsePoint = 0x0020_0000;
	private const uint FileAttributeDirectory = 0x10;
	private const uint FileAttributeReparsePoint = 0x400;
	private const int FileDispositionInfo = 4;

	[DllImport("kernel32.dll",
		SetLastError = true,
		CharSet = CharSet.Unicode,
		EntryPoint = "CreateFileW")]
	private static extern SafeFileHandle CreateFileW(
		string fileName,
		uint access,
		uint share,
		nint security,
		uint disposition,
		uint flags,
		nint template);

	[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
	private static extern bool GetFileInformationByHandle(
		SafeFileHandle file,
		out ByHandleFileInformation info);

	[DllImport("kernel32.dll",
		SetLastError = true,
		CharSet = CharSet.Unicode,
		EntryPoint = "GetFinalPathNameByHandleW")]
	private static extern uint GetFinalPathNameByHandleW(
		SafeFileHandle file,
		[Out] char[] path,
		uint length,
		uint flags);

	[DllImport("kernel32.dll",
		SetLastError = true,
		CharSet = CharSet.Unicode,
		EntryPoint = "GetLongPathNameW")]
	private static extern uint GetLongPathNameW(
		string shortPath,
		[Out] char[] longPath,
		uint length);

	[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
	private static extern bool SetFileInformationByHandle(
		SafeFileHandle file,
		int infoClass,
		ref byte info,
		int size);
}
