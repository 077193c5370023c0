namespace RemoteDesktop.Windows.Storage;

using System.Security.AccessControl;
using System.Security.Cryptography;
using RemoteDesktop.Windows.Agent;

using RemoteDesktop.Core.Identity;
using RemoteDesktop.Core.Net;

/// <summary>
/// Makine geneli kimlik bilgilerini DPAPI (LocalMachine) ile korunan bir dosyada saklar ve yanına
/// bir parmak izi dosyası yazar.
/// Servisin makine kimliğini ProgramData altında, makine kapsamlı DPAPI ile şifreli tutar.
/// </summary>
public sealed class MachineCredentialStore
{
	private readonly string _path;
	private readonly FileSecurity? _fileSecurity;

	/// <param name="path">Dosya yolu; verilmezse <see cref="DefaultPath"/>.</param>
	/// <param name="fileSecurity">
	/// Yazarken takılacak ACL; verilmezse ve varsayılan yol kullanılıyorsa
	/// <see cref="SecureDataFolder.CreateSecretFileSecurity"/>.
	/// </param>
	public MachineCredentialStore(string? path = null, FileSecurity? fileSecurity = null)
	{
		_path = path ?? DefaultPath();
		// Özel bir yol verildiğinde (ör. sınamalarda) ACL yalnız açıkça istenirse takılır.
		_fileSecurity = fileSecurity ?? (path is null ? SecureDataFolder.CreateSecretFileSecurity() : null);
	}

	/// <summary>
	/// Verilen depo yolunun yanındaki parmak izi dosyasının yolu.
	/// </summary>
	public static string FingerprintPathFor(string storePath) =>
		Path.ChangeExtension(storePath, ".fingerprint.json");

	/// <summary>Bu deponun parmak izi dosyası (bkz. <see cref="FingerprintPathFor"/>).</summary>
	public string FingerprintPath => FingerprintPathFor(_path);

	/// <summary>
	/// Yazarken kullanılan ACL; <c>null</c> olabilir.
	/// </summary>
	internal FileSecurity? Security => _fileSecurity;

	/// <summary>Varsayılan yol: makine geneli durum klasöründeki kimlik bilgileri dosyası.
	/// Kept under ProgramData, so the file sits outside any one user's profile.
	/// </summary>
	public static string DefaultPath() =>
		Path.Combine(LockScreenPaths.DataFolder, LockScreenPaths.CredentialsFile);

	/// <summary>
	/// Diskten okur; dosya yoksa ya da içerik çözülemiyorsa null döner.
	/// LocalMachine scope lets any account on this machine decrypt it. A file copied from another
	/// machine reads as null.
	/// </summary>
	public MachineCredentials? Load()
		=> DpapiFile.Read<MachineCredentials>(_path, DataProtectionScope.LocalMachine);

	/// <summary>
	/// LocalMachine kapsamında şifreleyip yazar, ardından parmak izi dosyasını günceller.
	/// </summary>
	public void Save(MachineCredentials credentials)
	{
		// With LocalMachine scope, any process on this machine can decrypt the file, so
		// _fileSecurity is what limits who can read it.
		DpapiFile.Write(_path, credentials, DataProtectionScope.LocalMachine, _fileSecurity);

		// This is written after the credentials. If it throws, the new credentials are already
		// saved and the fingerprint is stale. For example, machine-credentials.bin maps to
		// machine-credentials.fingerprint.json, which matches LockScreenPaths.FingerprintFile.
		MachineCredentialFingerprint.From(credentials).Write(FingerprintPath);
	}

	/// <summary>Kimlik bilgisi ve parmak izi dosyalarını siler.
	/// A missing file is a no-op.
	/// </summary>
	public void Clear()
	{
		// A failed delete throws, and the fingerprint file is then left in place.
		if (File.Exists(_path)) {
			File.Delete(_path);
		}

		if (File.Exists(FingerprintPath)) {
			File.Delete(FingerprintPath);
		}
	}
}
