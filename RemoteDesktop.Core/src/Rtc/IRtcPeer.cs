using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Rtc;

/// <summary>
/// One side of a session's data link. The two sides trade an offer, an answer and candidates
/// (through the session's signalling channel); text and binary messages sent before the link is
/// open are queued and go out in order once it opens.
/// </summary>
public interface IRtcPeer
{
    /// <summary>A candidate to hand to the other side's <see cref="AddIceCandidate"/>.</summary>
    event Action<string>? IceCandidateGenerated;
    event Action? Connected;
    /// <summary>The link failed or was closed (by either side).</summary>
    event Action? Closed;
    event Action<string>? DataMessageReceived;
    event Action<CapturedFrame>? FrameReceived;
    event Action<byte[]>? BinaryMessageReceived;

    /// <summary>Bytes accepted by Send… and not yet sent (or not yet acknowledged).</summary>
    long BufferedAmount { get; }

    /// <summary>Starts the link as the offering side; the result goes to the other side's <see cref="CreateAnswerAsync"/>.</summary>
    Task<string> CreateOfferAsync();
    /// <summary>Takes the other side's offer and returns the answer for its <see cref="ApplyAnswerAsync"/>.</summary>
    Task<string> CreateAnswerAsync(string remoteOfferSdp);
    Task ApplyAnswerAsync(string remoteAnswerSdp);
    void AddIceCandidate(string candidateJson);
    void SendData(string message);
    void SendBinary(byte[] payload);
    /// <summary>Tunes the link for throughput where the transport can; false when it can't.</summary>
    bool TryTuneThroughput();
    void SendFrame(CapturedFrame frame);
    void Close();
}
