using NAudio.CoreAudioApi;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// Makes sources for the default communications microphone. Each source cancels the echo of what
/// this computer plays, taken from <see cref="EchoReferenceBus"/>.
/// </summary>
public sealed class WasapiMicrophoneSourceFactory : IMicrophoneSourceFactory
{
    private readonly EchoReferenceBus _bus;

    public WasapiMicrophoneSourceFactory(EchoReferenceBus bus) => _bus = bus;

    /// <summary>Null when there is no microphone; any failure to ask counts as none.</summary>
    public IMicrophoneSource? TryCreate()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                ? new WasapiMicrophoneSource(_bus)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
