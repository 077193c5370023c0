/*
 * Describes a session that can take local microphone audio: state flags, a peer id, sink and mute
 * switches, packet sending and a remote-mic change event.
 */
namespace RemoteDesktop.App.Services;

/// <summary>Yerel mikrofon sesinin gönderilebileceği bir oturum.</summary>
public interface IHostMicTarget
{
    bool CanReceiveHostMic { get; }

    bool IsPersistent { get; }

    bool IsHostMicSinkOn { get; }

    bool IsRemoteMicActive { get; }

    string PeerId { get; }

    void SetHostMicSink(bool on);

    void SendHostMicPacket(byte[] opus);

    void SetSpeakerSuppressedByVoice(bool suppressed);

    void SetRemoteMicMuted(bool muted);

    event Action<bool>? RemoteMicChanged;
}
