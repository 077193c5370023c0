using System.Runtime.InteropServices;

namespace RemoteDesktop.Windows.Audio;

internal static partial class ProcessLoopbackActivator
{
    /// <summary>
    /// IAgileObject marks the completion handler as callable from any apartment, which
    /// ActivateAudioInterfaceAsync requires of its handler. It has no methods of its own.
    /// </summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }
}
