using System.ComponentModel;
using System.Diagnostics;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Windows.Update;

/// <summary>
/// Puts a verified download in place of the running exe and hands over to it (see
/// <see cref="UpdateHandshake"/>). Windows lets a running exe be renamed, so the old build moves
/// aside to "{exe}.old" and stays there until the new build has started.
/// </summary>
public sealed class UpdateSwap(string exePath, Func<string, string, IUpdateChild?> startProcess,
    TimeSpan startTimeout, Action<string> log)
{
    private readonly string _directory = Path.GetDirectoryName(exePath)!;
    private readonly string _exeName = Path.GetFileName(exePath);

    /// <summary>Starts the exe; null when it cannot be started.</summary>
    public static IUpdateChild? StartProcess(string path, string arguments)
    {
        try
        {
            var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
            return process is null ? null : new ProcessChild(process);
        }
        catch (Win32Exception) { return null; }
    }

    public SwapOutcome Apply(StagedFile staged, string currentVersion)
    {
        var old = UpdateHandshake.OldPath(_directory, _exeName);
        // The staged file must be closed before it can be moved.
        staged.Dispose();
        try
        {
            File.Move(exePath, old, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("guncelleme: exe kenara alinamadi " + e.GetType().Name);
            return SwapOutcome.Failed;
        }
        try
        {
            File.Move(staged.Path, exePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("guncelleme: yeni exe yerine konamadi " + e.GetType().Name);
            PutBack(null, old);
            return SwapOutcome.Failed;
        }

        var token = UpdateHandshake.NewToken();
        var marker = UpdateHandshake.MarkerPath(_directory, _exeName, token);
        log($"guncelleme: {currentVersion} yerine yeni surum baslatiliyor");
        var child = startProcess(exePath, UpdateHandshake.FinishArguments(token));
        if (child is not null && WaitForMarker(child, marker)) return SwapOutcome.Swapped;

        log("guncelleme: yeni surum baslamadi, eski surume donuluyor");
        if (child is not null)
        {
            try { if (!child.HasExited) child.Kill(); child.WaitForExit(5_000); }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        }
        PutBack(staged.Path, old);
        return SwapOutcome.SwapButStartFailed;
    }

    /// <summary>True once the new build has signalled, polled until it exits or the timeout passes.</summary>
    private bool WaitForMarker(IUpdateChild child, string marker)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < startTimeout && !child.HasExited)
        {
            if (File.Exists(marker)) return true;
            Thread.Sleep(250);
        }
        // A build that signalled and then exited at once still counts as started.
        return File.Exists(marker);
    }

    /// <summary>Moves the new build back to <paramref name="stagedPath"/> (a leftover for later
    /// deletion) and the old build back in place.</summary>
    private void PutBack(string? stagedPath, string old)
    {
        try
        {
            if (stagedPath is not null) File.Move(exePath, stagedPath, overwrite: true);
            File.Move(old, exePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("guncelleme: eski surum geri konamadi " + e.GetType().Name);
        }
    }

    private sealed class ProcessChild(Process process) : IUpdateChild
    {
        public bool HasExited => process.HasExited;
        public void Kill() => process.Kill();
        public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);
    }
}
