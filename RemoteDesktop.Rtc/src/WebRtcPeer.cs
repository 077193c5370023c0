/*
 * Wraps a SIPSorcery peer connection so that one side creates an offer with a data channel named
 * "input" and the other side answers. SDP and ICE candidates are passed in and out as strings for
 * an external signaling path. Text and binary messages go over the data channel, and anything sent
 * before it opens is queued under a lock and flushed in order when it opens, which can also apply
 * SCTP throughput tuning. Outgoing BGRA frames are VP8-encoded with a key frame forced every two
 * seconds, and incoming frames are decoded, expanded to BGRA and raised through FrameReceived.
 */
using System.Diagnostics;
using System.Text.Json;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Rtc;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace RemoteDesktop.Rtc;

/// <summary>
/// <see cref="IRtcPeer"/> backed by <c>SIPSorcery.Net.RTCPeerConnection</c>.
/// </summary>
public sealed class WebRtcPeer : IRtcPeer, IDisposable
{
    /// <summary>Set <c>false</c> to keep SIPSorcery's default SCTP pacing; defaults to <c>true</c>.</summary>
    public bool AutoTuneThroughput { get; set; } = true;

    private readonly RTCPeerConnection _pc;
    private RTCDataChannel? _dataChannel;
    /// <summary>
    /// Set only in FlushPendingSends, under _sendQueueLock, and read by the senders under the same
    /// lock, so no message can be queued after the queue has been drained.
    /// </summary>
    private bool _dataChannelOpen;
    private MediaStreamTrack? _videoTrack;

    private readonly VpxVideoEncoder _vp8 = new();

    // There is no key-frame request path, so a key frame is forced on a
    // fixed cadence; a dropped frame then costs at most one interval of
    // artifacting instead of freezing the stream.
    private readonly Stopwatch _keyFrameStopwatch = Stopwatch.StartNew();

    public event Action<string>? IceCandidateGenerated;
    public event Action? Connected;
    public event Action? Closed;
    public event Action<string>? DataMessageReceived;
    public event Action<CapturedFrame>? FrameReceived;
    public event Action<byte[]>? BinaryMessageReceived;

    /// <summary>
    /// Bytes waiting to be sent. Before the data channel opens, each queued
    /// message is counted as 16 KB.
    /// </summary>
    public long BufferedAmount
    {
        get
        {
            lock (_sendQueueLock)
            {
                // This is an estimate, not real sizes: three queued messages report 3 * 16384 =
                // 49152 bytes, whatever their length.
                if (!_dataChannelOpen || _dataChannel is null) return _pendingSends.Count * 16L * 1024L;
                return (long)_dataChannel.bufferedAmount;
            }
        }
    }

    // Messages sent before the data channel opens are queued here and
    // flushed in order once it opens.
    private readonly object _sendQueueLock = new();
    /// <summary>
    /// Holds both strings and byte arrays; FlushPendingSends sends each by its runtime type and
    /// silently drops any other type.
    /// </summary>
    private readonly Queue<object> _pendingSends = new();

    /// <summary>3000 ticks at 90 kHz = one frame at 30 fps.</summary>
    private const uint VideoTimestampStep = 3000;

    public WebRtcPeer(WebRtcOptions? options = null)
    {
        // A null options value falls back to LanOnly, which means no STUN or TURN servers.
        var config = BuildConfiguration(options ?? WebRtcOptions.LanOnly);
        _pc = new RTCPeerConnection(config);
        // The VP8 track is added here, before any offer or answer is created by either role.
        SetupVideo();

        _pc.onicecandidate += candidate =>
        {
            // Null candidates are skipped and never reach signaling.
            if (candidate is null) return;
            IceCandidateGenerated?.Invoke(candidate.toJSON());
        };

        _pc.onconnectionstatechange += state =>
        {
            switch (state)
            {
                case RTCPeerConnectionState.connected:
                    Connected?.Invoke();
                    break;
                // A disconnected state also raises Closed, so Closed can fire more than once, for
                // example disconnected followed by failed.
                case RTCPeerConnectionState.failed or RTCPeerConnectionState.closed or RTCPeerConnectionState.disconnected:
                    Closed?.Invoke();
                    break;
            }
        };

        // The answering side gets its channel here from the remote peer; the offering side creates
        // it in CreateOfferAsync instead.
        _pc.ondatachannel += dc =>
        {
            _dataChannel = dc;
            WireDataChannel(dc);
        };
    }

    private static RTCConfiguration BuildConfiguration(WebRtcOptions options)
    {
        var c = new RTCConfiguration();
        // With no servers, iceServers is left unset on the configuration.
        if (options.IceServers.Count == 0) return c;

        c.iceServers = [];
        foreach (var ice in options.IceServers)
        {
            var server = new RTCIceServer { urls = ice.Url };
            // The credential is copied only when a username is present; a credential without a
            // username is ignored.
            if (!string.IsNullOrEmpty(ice.Username))
            {
                server.username = ice.Username;
                server.credential = ice.Credential;
            }

            c.iceServers.Add(server);
        }

        return c;
    }

    /// <inheritdoc />
    public async Task<string> CreateOfferAsync()
    {
        // The channel is created before createOffer so it exists when the offer is built.
        _dataChannel = await _pc.createDataChannel("input", null);
        WireDataChannel(_dataChannel);

        var offer = _pc.createOffer(null);
        await _pc.setLocalDescription(offer);
        return offer.sdp;
    }

    /// <inheritdoc />
    public async Task<string> CreateAnswerAsync(string remoteOfferSdp)
    {
        // The remote offer is applied before createAnswer, which builds its answer against it.
        _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = remoteOfferSdp });
        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer);
        return answer.sdp;
    }

    /// <inheritdoc />
    public Task ApplyAnswerAsync(string remoteAnswerSdp)
    {
        _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = remoteAnswerSdp });
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void AddIceCandidate(string candidateJson)
    {
        // A JSON literal null deserializes to null and is ignored.
        var init = JsonSerializer.Deserialize<RTCIceCandidateInit>(candidateJson);
        if (init is null) return;
        _pc.addIceCandidate(init);
    }

    /// <inheritdoc />
    public void SendData(string message)
    {
        lock (_sendQueueLock)
        {
            if (_dataChannelOpen && _dataChannel is not null)
            {
                _dataChannel.send(message);
                return;
            }

            _pendingSends.Enqueue(message);
        }
    }

    /// <inheritdoc />
    public bool TryTuneThroughput() => SctpThroughputTuner.TryApply(_pc);

    /// <inheritdoc />
    public void SendBinary(byte[] payload)
    {
        lock (_sendQueueLock)
        {
            if (_dataChannelOpen && _dataChannel is not null)
            {
                _dataChannel.send(payload, 0, payload.Length);
                return;
            }

            _pendingSends.Enqueue(payload);
        }
    }

    private void WireDataChannel(RTCDataChannel dc)
    {
        dc.onmessage += (_, protocol, data) =>
        {
            // Payloads marked as binary go to BinaryMessageReceived; every other protocol is
            // decoded as UTF-8 text.
            if (protocol == DataChannelPayloadProtocols.WebRTC_Binary)
            {
                BinaryMessageReceived?.Invoke(data);
                return;
            }

            DataMessageReceived?.Invoke(System.Text.Encoding.UTF8.GetString(data));
        };

        dc.onopen += () => FlushPendingSends(dc);

        // The channel may already be open by the time handlers are attached, so a missed onopen is
        // covered here. If both paths run, the second flush finds an empty queue and only repeats
        // the tuning.
        if (dc.readyState == RTCDataChannelState.open) FlushPendingSends(dc);
    }

    private void FlushPendingSends(RTCDataChannel dc)
    {
        // Tuning runs outside the lock and before the open flag is set.
        if (AutoTuneThroughput) TryTuneThroughput();

        lock (_sendQueueLock)
        {
            // The flag is set before draining while the lock is held, so a concurrent sender waits
            // and then sends directly after the queued items, which keeps the original order.
            _dataChannelOpen = true;
            while (_pendingSends.Count > 0)
            {
                switch (_pendingSends.Dequeue())
                {
                    case string s: dc.send(s); break;
                    case byte[] b: dc.send(b, 0, b.Length); break;
                }
            }
        }
    }

    public void Close() => _pc.close();

    public void Dispose()
    {
        _pc.Dispose();
        _vp8.Dispose();
    }

    private void SetupVideo()
    {
        var vp8Format = new VideoFormat(VideoCodecsEnum.VP8, 96);
        _videoTrack = new MediaStreamTrack(vp8Format);
        _pc.addTrack(_videoTrack);

        _pc.OnVideoFrameReceived += (_, _, encoded, _) =>
        {
            // Each decoded frame is widened to four bytes per pixel by BgrToBgra before being
            // raised.
            var decoded = _vp8.DecodeVideo(encoded, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
            foreach (var frame in decoded)
            {
                int width = (int)frame.Width, height = (int)frame.Height;
                var bgra = BgrToBgra(frame.Sample, width, height);
                FrameReceived?.Invoke(new CapturedFrame(width, height, bgra));
            }
        };
    }

    /// <summary>
    /// Encodes and sends one BGRA frame. Paced by the caller's capture
    /// loop; each frame advances the RTP timestamp by one 30 fps step.
    /// </summary>
    public void SendFrame(CapturedFrame frame)
    {
        // Restarting the stopwatch after forcing the key frame keeps the cadence at one key frame
        // per KeyFrameInterval, measured between SendFrame calls.
        if (_keyFrameStopwatch.Elapsed >= KeyFrameInterval)
        {
            _vp8.ForceKeyFrame();
            _keyFrameStopwatch.Restart();
        }

        var encoded = _vp8.EncodeVideo(
            frame.Width, frame.Height, frame.Bgra,
            VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);

        // An empty encoder result sends nothing and does not advance the RTP timestamp.
        if (encoded is null || encoded.Length == 0) return;

        // The timestamp always advances by the same step, whatever the real time between calls.
        _pc.SendVideo(VideoTimestampStep, encoded);
    }

    private static byte[] BgrToBgra(byte[] bgr, int width, int height)
    {
        // Decoded BGR rows are padded to a 4-byte boundary; skip the
        // padding while expanding each row to BGRA.
        int logicalRow = width * 3;
        // Rounds each source row up to a multiple of 4: width 5 gives 15 bytes padded to 16, so
        // one byte is skipped per row, while width 4 gives 12 with no padding.
        int paddedRow = (logicalRow + 3) / 4 * 4;
        var bgra = new byte[width * height * 4];

        for (int y = 0; y < height; y++)
        {
            int srcRow = y * paddedRow;
            int dstRow = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                bgra[dstRow + 0] = bgr[srcRow + 0];
                bgra[dstRow + 1] = bgr[srcRow + 1];
                bgra[dstRow + 2] = bgr[srcRow + 2];
                // Alpha is always opaque.
                bgra[dstRow + 3] = 0xFF;
                srcRow += 3;
                dstRow += 4;
            }
        }

        return bgra;
    }

    /// <summary>Interval between forced key frames.</summary>
    private static readonly TimeSpan KeyFrameInterval = TimeSpan.FromSeconds(2);
}
