using System.IO;
using System.Windows;
using RemoteDesktop.Windows.Desktop;
using RemoteDesktop.Windows.Storage;

namespace RemoteDesktop.App;

internal static class ElevatedRestart
{
    private const string RestartArg = "--elevated-restart";
    private const string WaitPidArg = "--wait-pid";

    /// <summary>
    /// Şifreyi devreder ve bu exe'yi Yönetici olarak yeniden başlatır. Başarılıysa
    /// yeni sürecin onayını bekleyen olayı döndürür; aksi halde devri siler ve null döner.
    /// </summary>
    public static EventWaitHandle? Start(string sessionPassword)
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(sessionPassword))
        {
            return null;
        }

        // The event is named after this process's id, and the new process receives that id through
        // --wait-pid. It is created before the handoff and the launch so that it already exists
        // when the elevated process tries to open and set it.
        EventWaitHandle? ready = null;
        var handoff = new ElevateHandoff();
        try
        {
            ready = new EventWaitHandle(false, EventResetMode.ManualReset,
                ElevatedStartup.ReadyEventName(Environment.ProcessId));
            // The password is written before the launch so that the elevated process can take it
            // on startup.
            handoff.Write(sessionPassword);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                Arguments = $"{RestartArg} {WaitPidArg} {Environment.ProcessId}",
                UseShellExecute = true,
                Verb = "runas",
            };
            // With shell execute, Start can return null. In that case the code falls through to
            // the cleanup below.
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is not null)
            {
                // The caller owns the returned handle and must dispose it.
                return ready;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC'tan vazgeçildi; sessizce devam edilir.
        }
        catch (Exception)
        {
        }

        // Every failure path ends here, so the handoff is always deleted unless the relaunch
        // started.
        ready?.Dispose();
        handoff.Delete();
        return null;
    }

    /// <summary>
    /// Veri klasörünün (devrin yazıldığı <see cref="AppDataFolder"/>) yolunda bir yeniden
    /// yönlendirme noktası olup olmadığını söyler.
    /// </summary>
    public static bool DataFolderIsRedirected() => ReparsePoints.AnyInChain(AppDataFolder.Path);

    /// <summary>
    /// Gerekirse süreci korumalı bundle klasöründe yeniden başlatır; false dönerse
    /// mevcut süreçle devam edilir.
    /// </summary>
    public static bool RelaunchInProtectedBundle(string[] args)
    {
        string? extractedTo = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");

        string baseDir = ElevatedStartup.BundleBaseDirectory;
        bool elevated = ProcessToken.IsHigh;
        // When not elevated, the gate is always open. When elevated, it opens only if the bundle
        // base directory is secure.
        if (!ElevatedStartup.ShouldRelaunchInProtectedBundle(args, elevated, extractedTo,
                containerDll: null,
                gateOpen: !elevated || SecureDataFolder.IsSecure(baseDir)))
        {
            return false;
        }

        var prep = SecureDataFolder.Prepare(baseDir);
        if (!prep.Ok)
        {
            return Fail(prep.Error);
        }

        // Çalışan exe kilitlenir; yeni süreç kilitli dosyanın kendisinden başlatılır.
        using FileStream? own = ImageIdentity.LockOwnImage();
        if (own is null)
        {
            return Fail("Çalışan exe, yoldaki dosyayla aynı değil ya da kilitlenemedi.");
        }
        // Starting from the locked file's own name means the file that was checked cannot be
        // replaced before it starts.
        var psi = new System.Diagnostics.ProcessStartInfo(own.Name) { UseShellExecute = false };
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }
        // This points the new process's bundle extraction at the protected base directory.
        psi.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = baseDir;

        try
        {
            using var process = System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    private static bool Fail(string reason)
    {
        System.Windows.MessageBox.Show(
            "Yönetici kipi güvenli başlatılamadı: " + reason + "\n\n" +
            "Rallazo'yı normal olarak yeniden açın.",
            "Rallazo", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Returns true so the caller does not carry on with the current process, as it would after
        // false.
        return true;
    }

    /// <summary>Yönetici olarak yeniden başlatıldıysa önceki süreci bekler ve devredilen şifreyi alır.</summary>
    public static string? AwaitPreviousAndTakePassword(string[] args)
    {
        if (!ElevatedStartup.HasArg(args, RestartArg))
        {
            return null;
        }

        // The match ignores case. If the pid is missing or unparsable, both the acknowledgement
        // and the wait are skipped, but the password is still taken.
        int pidAt = Array.FindIndex(args, a => string.Equals(a, WaitPidArg, StringComparison.OrdinalIgnoreCase));
        if (pidAt >= 0 && pidAt + 1 < args.Length &&
            int.TryParse(args[pidAt + 1], out int pid))
        {
            // Önce onay verilir, sonra önceki sürecin çıkması beklenir.
            if (ProcessToken.IsHigh)
            {
                try
                {
                    using var ready = EventWaitHandle.OpenExisting(ElevatedStartup.ReadyEventName(pid));
                    ready.Set();
                }
                catch (Exception)
                {
                }
            }
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(pid);
                // The wait lasts at most MaxWait (10 s). After that, startup continues even if the
                // previous process is still running.
                process.WaitForExit((int)MaxWait.TotalMilliseconds);
            }
            catch (Exception)
            {
            }
        }

        return new ElevateHandoff().TakePassword(ProcessToken.IsHigh);
    }

    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ReadyWait = TimeSpan.FromSeconds(15);
}
