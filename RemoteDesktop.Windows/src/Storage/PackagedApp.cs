namespace RemoteDesktop.Windows.Storage;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Uygulamanın bu süreçte paketli (paket kimliğiyle) çalışıp çalışmadığı.
/// </summary>
public static class PackagedApp
{
	/// <summary>Paketsiz süreçte dönen hata kodu (15700; <c>winerror.h</c>).</summary>
	private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

	/// <summary>
	/// There is no SetLastError because the error comes back as the return value.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetCurrentPackageFullName")]
	private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

	/// <summary>Bu süreç paketli mi. Süreç boyunca değişmez.</summary>
	public static bool IsPackaged { get; } = DetectPackaged();

	/// <summary><c>GetCurrentPackageFullName</c> APPMODEL_ERROR_NO_PACKAGE dışında bir kod dönerse
	/// süreç bir paket kimliğine sahiptir.</summary>
	private static bool DetectPackaged()
	{
		try {
			int length = 0;
			// With zero length and no buffer, a packaged process gets an insufficient-buffer code
			// instead of a name. Any code other than 15700 counts as packaged.
			return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
		}
		catch (Exception) {
			// API kullanılamıyorsa paketsiz sayılır.
			return false;
		}
	}

}
