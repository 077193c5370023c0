namespace RemoteDesktop.Windows.Storage;

using System.ComponentModel;
using System.Diagnostics;

/// <summary>
/// Çalışan uygulamanın gelen bağlantılarına izin veren Windows Güvenlik Duvarı kuralını
/// (netsh ile, UAC onayıyla) bir kez eklemeye çalışır. Yönetici izni yalnızca bu tek
/// iş için istenir ve deneme bir kez yapılır.
/// </summary>
public static class FirewallSetup
{
	private const string RuleName = "Rallazo";
	private const string FlagFile = "firewall-configured";

	/// <summary>
	/// Kural başarıyla eklendiyse ya da UAC reddedildiyse bayrak dosyası yazılır ve bir daha denenmez.
	/// </summary>
	public static void EnsureInboundAllowed()
	{
		try {
			string? path = Environment.ProcessPath;

			// Checked before any prompt, so UAC is shown only until an attempt has been recorded.
			if (string.IsNullOrEmpty(path) || AlreadyAttempted()) {
				return;
			}

			// The rule is scoped to this executable and applies on all profiles.
			string args =
				$"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
				$"program=\"{path}\" enable=yes profile=any";

			// UseShellExecute must be true for the "runas" verb, which raises the UAC prompt.
			ProcessStartInfo psi = new ProcessStartInfo(LockScreenPaths.NetshExe, args) {
				UseShellExecute = true,
				Verb = "runas",
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
			};

			using Process? process = Process.Start(psi);

			if (process is null) {
				return;
			}

			// netsh için en fazla 20 saniye beklenir.
			// After 20 seconds it gives up without marking, so the next start tries again.
			if (!process.WaitForExit(milliseconds: 20_000)) {
				return;
			}

			if (process.ExitCode == 0) {
				// Only a zero exit code sets the flag. A failed netsh or a timeout leaves it
				// unset, so the rule is tried again on a later run.
				MarkAttempted();
			}
		}
		catch (Win32Exception) {
			// UAC reddedildi; kullanıcıya yeniden sorulmaz.
			// Start throws this when elevation is declined. Marking it stops the prompt from
			// returning on each start.
			MarkAttempted();
		}
		catch (Exception) {
		}
	}

	private static bool AlreadyAttempted()
	{
		try {
			return File.Exists(Path.Combine(AppDataFolder.Path, FlagFile));
		}
		catch (Exception) {
			// An unreadable flag counts as not attempted, so the attempt is repeated.
			return false;
		}
	}

	private static void MarkAttempted()
	{
		try {
			string flag = Path.Combine(AppDataFolder.Path, FlagFile);
			Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
			// Only the file's existence is checked, and its content is never read here.
			File.WriteAllText(flag, DateTime.Now.ToString("o"));
		}
		catch (Exception) {
			// İşaret dosyası olmadan her başlangıçta UAC sorulur; bilerek sessiz geçilir.
		}
	}
}
