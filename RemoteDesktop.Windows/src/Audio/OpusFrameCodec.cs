using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace RemoteDesktop.Windows.Audio;

/// <summary>
/// Concentus'un saf .NET Opus gerçeklemesi üzerine ortak kodlayıcı/çözücü ayarları ve çerçeve sabitleri;
/// native kütüphane kullanılmaz.
/// </summary>
internal static class OpusFrameCodec
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;

    /// <summary>48 kHz stereo standart Opus çerçevesi: 20 ms.</summary>
    public const int FrameSamples = 960;
    public const int FrameInterleaved = FrameSamples * Channels;

    /// <summary>Mikrofon yolu: mono 16 kHz'de 20 ms'lik (320 örnek) çerçeveler kodlanır; çözücü 48 kHz'de çalışır.</summary>
    public const int VoiceEncodeRate = 16_000;
    public const int VoiceFrameSamples16k = 320;
    public const int VoiceDecodeFrameSamples = 960; // 48 kHz'de 20 ms

    static OpusFrameCodec()
    {
        // Set before any encoder or decoder here is created, so only the managed implementation is
        // used.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
    }

    public static OpusEncoder CreateEncoder() =>
        new(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO)
        {
            Bitrate = 64_000,
            UseVBR = true,
            Complexity = 5,
            UseInbandFEC = false,
            UseDTX = false
        };

    /// <summary>
    /// A 48 kHz stereo frame is 960 samples per channel, 1920 interleaved.
    /// </summary>
    public static OpusDecoder CreateDecoder() => new(SampleRate, Channels);

    /// <summary>
    /// Mikrofon kodlayıcısı: konuşma (VOIP) uygulaması, mono, 24 kbit/s; kaybolan bir paketi bir sonrakinden
    /// kurtarabilmek için bant içi FEC açık (%10 kayıp varsayımı).
    /// </summary>
    public static OpusEncoder CreateVoiceEncoder(int sampleRate = VoiceEncodeRate) =>
        new(sampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP)
        {
            Bitrate = 24_000,
            UseVBR = true,
            Complexity = 5,
            UseInbandFEC = true,
            PacketLossPercent = 10,
            UseDTX = false
        };

    /// <summary>
    /// Decodes voice at 48 kHz even though it is encoded at 16 kHz.
    /// </summary>
    public static OpusDecoder CreateVoiceDecoder() => new(SampleRate, 1);

    public static byte[] EncodeVoice(OpusEncoder enc, ReadOnlySpan<short> pcm16kMono)
    {
        // 1275 bytes is the largest Opus packet; input must hold at least 320 samples, and only
        // the first 320 are encoded.
        var output = new byte[1275];
        int written = enc.Encode(pcm16kMono[..VoiceFrameSamples16k], VoiceFrameSamples16k, output, output.Length);
        return output.AsSpan(0, written).ToArray();
    }

    public static byte[] Encode(OpusEncoder enc, short[] pcm)
    {
        var output = new byte[1275]; // Opus azami paket boyutu
        // pcm must hold at least 1920 shorts, or the slice throws.
        int written = enc.Encode(pcm.AsSpan(0, FrameInterleaved), FrameSamples, output, output.Length);
        return output.AsSpan(0, written).ToArray();
    }
}
