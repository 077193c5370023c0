using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using RemoteDesktop.Windows.Identity;
using RemoteDesktop.Windows.Settings;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.Windows.Agent;

/// <summary>
/// Installs or removes lock-screen access from the command line (run elevated by
/// <c>LockScreenElevation.Run</c>). The process exit code tells success (0) or failure (1); the
/// steps go to <c>install.log</c>.
/// </summary>
public static class CliInstallHost
{
    public const string ServiceName = "RallazoService";
    private const string DisplayName = "Rallazo Kilit Ekranı";

    /// <summary>
    /// The default DACL of a service: LocalSystem runs it, administrators own it, interactive and
    /// service logons may only query it. <see cref="ServiceSddl"/> adds the installing user.
    /// </summary>
    private const string BaseDacl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)"
        + "(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

    private const int ErrorServiceExists = 1073, ErrorServiceDoesNotExist = 1060;

    /// <summary>Settings beside the exe (e.g. <c>Server:BaseUrl</c>), which the service and its agent read.</summary>
    private static readonly string[] SettingsFiles = ["appsettings.json", "appsettings.Local.json"];

    public static int Run(CliInstallMode mode) => mode.Action switch
    {
        CliInstallAction.Install => Install(mode.Sid),
        CliInstallAction.Uninstall => Uninstall(),
        _ => 0,
    };

    /// <summary>Start and stop rights for <paramref name="sid"/> (when given) on top of <see cref="BaseDacl"/>.</summary>
    internal static string ServiceSddl(string? sid) =>
        sid is null ? BaseDacl : BaseDacl + $"(A;;CCLCSWRPWPDTLOCRRC;;;{sid})";

    private static int Install(string? sid)
    {
        // Nothing can be logged until the folder is safe (see LockScreenLog).
        var folder = SecureDataFolder.Prepare(LockScreenPaths.DataFolder);
        if (!folder.Ok) return 1;
        Log($"kurulum başladı (sid={sid ?? "-"})");
        if (folder.MovedTo is { } moved) Log("güvensiz eski klasör kenara taşındı: " + moved);
        if (folder.Warning is { } warning) Log("UYARI: " + warning);
        if (folder.Leftover is { } leftover) Log("UYARI: " + leftover);
        bool stopped = false;
        try
        {
            if (sid is not null && !CliInstallArgs.IsSid(sid))
                throw new ArgumentException("Geçersiz --sid: " + sid);
            // This user's identity, settings and host key: the elevated process runs in the same
            // profile as the program that asked for it.
            var identity = new DpapiIdentityStore().Load()
                ?? throw new InvalidOperationException("Bu hesapta cihaz kimliği yok; programı bir kez açıp sunucuya bağlanın.");
            var settings = new DpapiAppSettingsStore().LoadOrCreate();
            var hostKey = DpapiFile.Read<byte[]>(AppDataFolder.File("host-key.bin"), DataProtectionScope.CurrentUser);
            var credentials = MachineCredentialSeed.Build(identity, settings, hostKey);

            // The running service holds its exe open, so it stops before the copy is replaced.
            stopped = StopService();
            CopyServiceExe();
            new MachineCredentialStore().Save(credentials);
            Log($"makine kimlik bilgileri kaydedildi (cihaz {identity.Id}, ana bilgisayar anahtarı {(hostKey is null ? "yok" : "var")})");
            SecureAttentionPolicy.EnableForServices();
            CreateOrUpdateService();
            if (Sc("sdset", ServiceName, ServiceSddl(sid)) is var code and not 0)
                throw new InvalidOperationException($"servis erişim listesi yazılamadı (sc çıkış kodu {code})");
            StartService();
            Log("kurulum tamamlandı");
            return 0;
        }
        catch (Exception e)
        {
            Log("kurulum başarısız: " + e);
            // A service stopped above goes back to work with what it had.
            if (stopped) TryStart();
            return 1;
        }
    }

    private static int Uninstall()
    {
        try
        {
            StopService();
            int code = Sc("delete", ServiceName);
            if (code is not (0 or ErrorServiceDoesNotExist)) throw new InvalidOperationException($"sc delete çıkış kodu {code}");
            new MachineCredentialStore().Clear();
            var folder = Path.GetDirectoryName(LockScreenPaths.ServiceExe)!;
            foreach (var path in SettingsFiles.Select(name => Path.Combine(folder, name)))
                if (File.Exists(path)) File.Delete(path);
            Log("kaldırıldı: servis silindi, makine kimlik bilgileri ve ayar dosyaları temizlendi");
            return 0;
        }
        catch (Exception e)
        {
            Log("kaldırma başarısız: " + e);
            return 1;
        }
    }

    private static void CopyServiceExe()
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Programın yolu bulunamadı.");
        var target = LockScreenPaths.ServiceExe;
        // A repair started from the installed copy itself has nothing to copy.
        if (string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase)) return;
        using var locked = ServiceExeCopy.OpenLocked(source);
        ServiceExeCopy.CopyTo(locked, target);
        Log($"servis dosyası kopyalandı: {source} -> {target}");
        CopySettingsFiles(Path.GetDirectoryName(source)!, Path.GetDirectoryName(target)!);
    }

    /// <summary>The settings files present beside the running exe go beside the installed copy.</summary>
    private static void CopySettingsFiles(string from, string to)
    {
        foreach (var name in SettingsFiles)
        {
            var source = Path.Combine(from, name);
            if (!File.Exists(source)) continue;
            File.Copy(source, Path.Combine(to, name), overwrite: true);
            Log($"ayar dosyası kopyalandı: {source}");
        }
    }

    private static void CreateOrUpdateService()
    {
        var binPath = $"\"{LockScreenPaths.ServiceExe}\" --service";
        int code = Sc("create", ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", DisplayName);
        if (code == ErrorServiceExists)
            code = Sc("config", ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", DisplayName);
        if (code != 0) throw new InvalidOperationException($"servis oluşturulamadı (sc çıkış kodu {code})");
    }

    /// <summary>Stops the service and waits for it; true when it was running.</summary>
    private static bool StopService()
    {
        using var service = new ServiceController(ServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Stopped) return false;
            if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            Log("servis durduruldu");
            return true;
        }
        catch (InvalidOperationException)
        {
            // Not installed.
            return false;
        }
    }

    private static void StartService()
    {
        using var service = new ServiceController(ServiceName);
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Log("servis başlatıldı");
    }

    private static void TryStart()
    {
        try { StartService(); }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            Log("servis yeniden başlatılamadı: " + e.Message);
        }
    }

    /// <summary>Runs sc.exe from the system folder; returns its exit code (a Win32 error code).</summary>
    private static int Sc(params string[] args)
    {
        var psi = new ProcessStartInfo(LockScreenPaths.ScExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("sc.exe başlatılamadı.");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Log($"sc {args[0]} -> {process.ExitCode}{(process.ExitCode == 0 ? "" : ": " + output.Trim())}");
        return process.ExitCode;
    }

    private static void Log(string line) => LockScreenLog.Write(LockScreenLog.Install, line);
}
