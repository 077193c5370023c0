namespace RemoteDesktop.Windows.Clipboard;

/// <summary>
/// Builds the CFSTR_FILEDESCRIPTORW blob the Windows shell reads when something pastes a
/// virtual files clipboard entry: a DWORD count followed by N FILEDESCRIPTORW structs.
/// See:
///   https://learn.microsoft.com/windows/win32/shell/clipboard#cfstr_filedescriptorw
/// </summary>
public static class FileGroupDescriptor
{
    /// <summary>FD_FILESIZE — when set, nFileSizeHigh+nFileSizeLow are valid.</summary>
    public const uint FD_FILESIZE = 0x00000040;
    private const int MaxPath = 260;

    /// <summary>FILEDESCRIPTORW size in bytes.</summary>
    public const int DescriptorSize = 592;  // 72 bytes of fields + cFileName(520)

    private const int FlagsOffset = 0;
    private const int FileSizeHighOffset = 64;
    private const int FileSizeLowOffset = 68;
    /// <summary>
    /// Offsets are relative to the start of each descriptor; cFileName follows the 72 bytes of
    /// fields.
    /// </summary>
    private const int NameOffset = 72;

    public static byte[] Build(IReadOnlyList<ClipboardFileInfo> files)
    {
        // An empty list yields a 4-byte blob holding only a zero count.
        var buffer = new byte[4 + files.Count * DescriptorSize];

        System.BitConverter.TryWriteBytes(buffer.AsSpan(0, 4), (uint)files.Count);

        for (int i = 0; i < files.Count; i++)
        {
            int entryOffset = 4 + i * DescriptorSize;
            var info = files[i];

            // dwFlags = FD_FILESIZE so the shell honours the file size fields.
            System.BitConverter.TryWriteBytes(
                buffer.AsSpan(entryOffset, 4),
                FD_FILESIZE);

            // Example: 5 GiB (0x1_4000_0000) gives a high word of 1 and a low word of 0x40000000.
            System.BitConverter.TryWriteBytes(
                buffer.AsSpan(entryOffset + FileSizeHighOffset, 4),
                (uint)(info.Size >>> 32));           // nFileSizeHigh
            System.BitConverter.TryWriteBytes(
                buffer.AsSpan(entryOffset + FileSizeLowOffset, 4),
                (uint)(info.Size & 0xFFFFFFFFu));     // nFileSizeLow

            WriteName(buffer, entryOffset + NameOffset, info.Name);
        }

        return buffer;
    }

    private static void WriteName(byte[] buffer, int offset, string name)
    {
        // At most 259 UTF-16 units are kept, so the last two bytes of the zeroed name field remain
        // the terminator.
        const int maxChars = MaxPath - 1;
        if (name.Length > maxChars)
            name = name[..maxChars];

        System.Text.Encoding.Unicode.GetBytes(name, 0, name.Length,
            buffer, offset);
    }
}
