using System.ComponentModel;
using System.Diagnostics;

namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Gelen bağlantılar için uygulamaya güvenlik duvarı izni ekler. Yönetici izni yalnızca bu tek
/// iş için istenir ve deneme bir kez yapılır.
/// </summary>
public static class FirewallSetup
{
    private const string RuleName = "Uzaera";
    private const string FlagFile = "firewall-configured";

    public static void EnsureInboundAllowed()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(executablePath))
            {
                return;
            }

            // Checked before any prompt, so UAC is shown only until an attempt has been recorded.
            if (AlreadyAttempted())
            {
                return;
            }

            // The rule is scoped to this executable and applies on all profiles.
            var arguments =
                $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
                $"program=\"{executablePath}\" enable=yes profile=any";

            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return;
            }

            // After 20 seconds it gives up without marking, so the next start tries again.
            if (!process.WaitForExit(20000))
            {
                return;
            }

            // A non-zero exit code is not marked either, so it is retried on the next start.
            if (process.ExitCode == 0)
            {
                MarkAttempted();
            }
        }
        catch (Win32Exception)
        {
            // Start throws this when elevation is declined. Marking it stops the prompt from
            // returning on each start.
            MarkAttempted();
        }
        catch (Exception)
        {
        }
    }

    private static bool AlreadyAttempted()
    {
        try
        {
            return File.Exists(Path.Combine(AppDataFolder.Path, FlagFile));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void MarkAttempted()
    {
        try
        {
            var flag = Path.Combine(AppDataFolder.Path, FlagFile);
            Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
            File.WriteAllText(flag, DateTime.Now.ToString("o"));
        }
        catch (Exception)
        {
            // İşaret dosyası olmadan her başlangıçta UAC sorulur; bilerek sessiz geçilir.
        }
    }
}
