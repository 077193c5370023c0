using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.App;

/// <summary>
/// Kilit ekranı hizmetini kurma/sökme ve hizmetin durumunu okuma.
/// </summary>
internal static class LockScreenElevation
{
    /// <summary>
    /// Any failure while listing services is reported as not installed, so the toggle then offers
    /// installation.
    /// </summary>
    public static bool IsInstalled()
    {
        // Hizmet denetleyicisi kurulu olmayan hedefte az bilinen istisnalar fırlatabilir.
        try
        {
            // The service name is compared exactly, so case matters. Any failure while enumerating
            // services reports "not installed".
            return ServiceController.GetServices().Any(s => s.ServiceName == "RallazoService");
        }
        catch
        {
            return false;
        }
    }

    public static bool IsRunning()
    {
        try
        {
            // Status throws if the service does not exist, which yields false.
            using var service = new ServiceController("RallazoService");
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Kurulu hizmetin HKLM'deki ImagePath değeri.</summary>
    public static string? ReadServiceImagePath()
    {
        try
        {
            // The 64-bit view is read regardless of the process's bitness. A missing key or a
            // non-string value gives null.
            using var view = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = view.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\RallazoService");
            return key?.GetValue("ImagePath") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Kurulu ikilinin sürümü.</summary>
    public static string? ReadProductVersion(string path)
    {
        try
        {
            // An empty path or a missing file gives null. ProductVersion itself can also be null.
            return string.IsNullOrEmpty(path) || !File.Exists(path)
                ? null : FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Hizmetin güvenlik tanımlayıcısını (SDDL) `sc sdshow` ile okur.
    /// </summary>
    public static string? ReadServiceSddl()
    {
        try
        {
            // `sc` sistem dizinindeki tam yolundan başlatılır, PATH'ten aranmaz.
            var psi = new ProcessStartInfo(LockScreenPaths.ScExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            psi.ArgumentList.Add("sdshow");
            psi.ArgumentList.Add("RallazoService");
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }
            // `sc` beş saniyede bitmezse sonlandırılır.
            if (!process.WaitForExit(5000))
            {
                try
                {
                    // A failure to kill is ignored, and a timeout always returns null.
                    process.Kill();
                }
                catch (Exception)
                {
                }
                return null;
            }
            string output = process.StandardOutput.ReadToEnd();
            // A non-zero exit code gives null. On success the output is trimmed.
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// install true adds the lock-screen service and false removes it. The same exe is relaunched
    /// elevated with the matching switch.
    /// </summary>
    public static Process? Run(bool install)
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return null;
        }

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = install
                ? $"--install-lockscreen --sid {WindowsIdentity.GetCurrent().User?.Value}"
                : "--uninstall-lockscreen",
            UseShellExecute = true,
            Verb = "runas",
        };

        try
        {
            // The caller owns the returned process. Cancelling UAC raises Win32Exception, which
            // gives null, while other exceptions propagate.
            return Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC istemi iptal edildi — sessizce geç (durum değişmedi).
            return null;
        }
    }
}
