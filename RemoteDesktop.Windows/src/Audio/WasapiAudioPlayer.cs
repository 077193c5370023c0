/*
 * Builds WASAPI output players for decoded Opus audio. Each factory method checks for a default
 * render device, then opens a shared-mode, event-driven WasapiOut with 40 ms latency over a buffer
 * from OpusAudioPlayer. It starts playback before wrapping the output. Any failure yields null
 * rather than an exception.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using RemoteDesktop.Core.Codec;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// <see cref="OpusAudioPlayer"/> için varsayılan çıkış WASAPI fabrikası.
/// </summary>
public sealed class WasapiAudioPlayerFactory : IAudioPlayerFactory
{
    private readonly EchoReferenceBus? _bus;

    public WasapiAudioPlayerFactory(EchoReferenceBus? bus = null) => _bus = bus;

    public IAudioPlayer? TryCreate()
    {
        try
        {
            if (!AudioDeviceProbe.HasDefaultRenderDevice()) return null;
            var buf = OpusAudioPlayer.CreateBuffer();
            var wasapi = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 40);
            try
            {
                wasapi.Init(buf);
                wasapi.Play();
            }
            catch (Exception)
            {
                // The output is disposed if Init or Play fails, so a half-started device is not
                // left open.
                wasapi.Dispose();
                return null;
            }
            return new OpusAudioPlayer(wasapi, buf, _bus, false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public IAudioPlayer? TryCreateVoice()
    {
        try
        {
            if (!AudioDeviceProbe.HasDefaultRenderDevice()) return null;
            var buf = OpusAudioPlayer.CreateVoiceBuffer();
            var wasapi = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 40);
            try { wasapi.Init(buf); wasapi.Play(); }
            catch (Exception) { wasapi.Dispose(); return null; }
            // Same as TryCreate except that it uses the voice buffer and passes true as the last
            // argument.
            return new OpusAudioPlayer(wasapi, buf, _bus, true);
        }
        catch (Exception) { return null; }
    }
}

/// <summary>Varsayılan WASAPI mikrofonu yok.</summary>
internal sealed class NoMicrophoneException : Exception
{
    public NoMicrophoneException(Exception? inner = null) : base("varsayılan mikrofon yok", inner) { }
}
