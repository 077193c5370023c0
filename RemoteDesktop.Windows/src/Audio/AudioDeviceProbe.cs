/*
 * Reports whether Windows has a default console playback endpoint, returning false when there is
 * none or when the lookup throws.
 */
using NAudio.CoreAudioApi;

namespace RemoteDesktop.Windows.Audio;

internal static class AudioDeviceProbe
{
    public static bool HasDefaultRenderDevice()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            return dev is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
