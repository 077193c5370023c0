using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RemoteDesktop.App;

/// <summary>
/// Çalışan exe'nin kendisini kilitler: dosya yolundaki dosya, bellekteki görüntüyle aynı dosya
/// değilse (ör. çalışırken değiştirilmişse) kilit verilmez.
/// </summary>
internal static class ImageIdentity
{
    /// <summary>
    /// Opens this process's exe so that nobody can write, rename or delete it while the stream is
    /// held, then checks that the opened file is the one the running image was mapped from. Returns
    /// null when the path is unknown, the file cannot be opened, or the two differ.
    /// </summary>
    public static FileStream? LockOwnImage()
    {
        string? path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path)) return null;
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Both names are NT device paths (\Device\HarddiskVolumeN\...), which stay exact even
            // when drive letters or links differ.
            string? locked = FinalNtPath(stream.SafeFileHandle);
            string? running = MappedImagePath();
            if (locked is not null && string.Equals(locked, running, StringComparison.OrdinalIgnoreCase))
                return stream;
        }
        catch (Exception)
        {
        }
        stream?.Dispose();
        return null;
    }

    private const uint VolumeNameNt = 0x2;

    private static string? FinalNtPath(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameNt);
        return length > 0 && length < buffer.Length ? new string(buffer, 0, (int)length) : null;
    }

    /// <summary>The file the exe image of this process is mapped from, as the memory manager sees it.</summary>
    private static string? MappedImagePath()
    {
        var buffer = new char[1024];
        uint length = K32GetMappedFileNameW(GetCurrentProcess(), GetModuleHandleW(null), buffer, (uint)buffer.Length);
        return length > 0 && length < buffer.Length ? new string(buffer, 0, (int)length) : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint K32GetMappedFileNameW(IntPtr hProcess, IntPtr lpv, char[] lpFilename, uint nSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? lpModuleName);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
}
