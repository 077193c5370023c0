/*
 * Name and byte size of one clipboard file, which FileGroupDescriptor.Build writes into its
 * descriptor.
 */
namespace RemoteDesktop.Windows.Clipboard;

public sealed record ClipboardFileInfo(string Name, long Size);
