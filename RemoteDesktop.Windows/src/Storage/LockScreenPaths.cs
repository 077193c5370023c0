namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Kilit ekranı kurulumunun ve makine geneli durumun kullandığı sabit yollar.
/// </summary>
public static class LockScreenPaths
{
	/// <summary>
	/// Makine kimlik bilgileri dosyasının adı.
	/// </summary>
	public const string CredentialsFile = "machine-credentials.bin";

	/// <summary>
	/// Makine kimlik bilgilerinin parmak izi dosyasının adı.
	/// </summary>
	public const string FingerprintFile = "machine-credentials.fingerprint.json";

	/// <summary>ProgramData altındaki makine geneli durum klasörü.</summary>
	public static string DataFolder => System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rallazo");

	/// <summary>Program Files altındaki kurulu uygulamanın yolu.</summary>
	public static string ServiceExe => System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rallazo", "Rallazo.exe");

	/// <summary>sc.exe'nin sistem klasöründeki mutlak yolu.</summary>
	public static string ScExe => System.IO.Path.Combine(
		Environment.SystemDirectory, "sc.exe");

	/// <summary>netsh.exe'nin sistem klasöründeki mutlak yolu.</summary>
	public static string NetshExe => System.IO.Path.Combine(
		Environment.SystemDirectory, "netsh.exe");
}
