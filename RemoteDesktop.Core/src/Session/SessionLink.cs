using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Rtc;
using RemoteDesktop.Core.Signaling;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// What both ends of a session share: the signalling channel and the peer link with the message
/// framing, chat, clipboard text and files, file transfer, the one-hour limit and the diagnostic
/// counters. Nothing but the handshake passes until <see cref="Open"/>.
/// </summary>
internal sealed class SessionLink
{
    private readonly IRtcPeer _peer;
    private readonly SignalingSessionChannel _channel;
    private readonly Func<long> _maxQueued;
    private Timer? _timer;
    private DateTimeOffset _started;
    private int _expired;

    public SessionLink(IRtcPeer peer, SignalingSessionChannel channel, string? downloadDirectory, Func<long> maxQueued)
    {
        _peer = peer;
        _channel = channel;
        _maxQueued = maxQueued;
        Files = new FileTransfer(Wire.Files, SendBinary, () => Congested, downloadDirectory);
        ClipboardFiles = new ClipboardFileChannel(Wire.ClipboardFiles, SendBinary, () => Congested);
        peer.DataMessageReceived += OnText;
        peer.BinaryMessageReceived += OnBinary;
    }

    public ChatLog Chat { get; } = new();
    public FileTransfer Files { get; }
    public ClipboardFileChannel ClipboardFiles { get; }
    /// <summary>Signed in: messages flow over the peer link.</summary>
    public bool IsOpen { get; private set; }
    public bool IsClosed { get; private set; }
    /// <summary>Tests replace it to pass the session limit without waiting; nothing public can.</summary>
    public TimeProvider Clock { get; set; } = TimeProvider.System;
    public bool Congested => _peer.BufferedAmount > _maxQueued();
    /// <summary>Time since <see cref="Start"/>.</summary>
    public TimeSpan Elapsed => Clock.GetUtcNow() - _started;

    public long BinReceived, BinBytes, DeserializeNull, BinException;

    /// <summary>A control message from the other side (chat and clipboard text are handled here).</summary>
    public event Action<Ctl>? Control;
    /// <summary>A binary message from the other side (file messages are handled here).</summary>
    public event Action<byte[]>? Binary;
    public event Action<Ctl>? Signal;
    public event Action<string>? ChatTextReceived;
    public event Action<string>? ClipboardTextReceived;
    /// <summary>Once a second while the session runs.</summary>
    public event Action? Tick;
    /// <summary>The session limit was reached (raised once).</summary>
    public event Action? Expired;

    public void Start()
    {
        _started = Clock.GetUtcNow();
        _channel.MessageReceived += OnSignal;
        _timer = new Timer(_ => OnTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Open() => IsOpen = true;

    /// <summary>Stops the timer, fails pending transfers, closes the peer and the channel.</summary>
    public void Close()
    {
        IsClosed = true;
        IsOpen = false;
        _timer?.Dispose();
        // Disposing stops the signals without the channel's lock, which a signal handler may hold
        // while it waits on this (UI) thread.
        _channel.Dispose();
        Files.Abort();
        _peer.Close();
    }

    /// <summary>Sends a handshake message through the signalling channel.</summary>
    public Task SendSignal(Ctl message) =>
        IsClosed ? Task.CompletedTask : _channel.SendAsync(new SignalMessage(message.T, Wire.Encode(message)));

    /// <summary>Sends a control message over the peer link; false when the session is not open.</summary>
    public bool Send(Ctl message)
    {
        if (!IsOpen) return false;
        _peer.SendData(Wire.Encode(message));
        return true;
    }

    /// <summary>Sends a binary message; throws <see cref="InvalidOperationException"/> when the session is not open.</summary>
    public void SendBinary(byte[] message)
    {
        if (!IsOpen) throw new InvalidOperationException("Oturum açık değil.");
        _peer.SendBinary(message);
    }

    public bool SendChat(string text)
    {
        if (!Send(new Ctl("chat") { Text = text })) return false;
        Chat.Add(mine: true, text);
        return true;
    }

    public void SendClipboardText(string text) => Send(new Ctl("clip") { Text = text });

    /// <summary>Raises <see cref="Expired"/> once; true the first time.</summary>
    public bool Expire()
    {
        if (Interlocked.Exchange(ref _expired, 1) != 0) return false;
        Expired?.Invoke();
        return true;
    }

    private void OnTick()
    {
        if (IsClosed) return;
        if (Elapsed >= Wire.SessionLimit) Expire();
        else Tick?.Invoke();
    }

    private void OnSignal(SignalMessage m)
    {
        var message = m.Payload.Length == 0 ? new Ctl(m.Type) : Wire.Decode(m.Payload);
        if (message is null) Interlocked.Increment(ref DeserializeNull);
        else Signal?.Invoke(message with { T = m.Type });
    }

    private void OnText(string text)
    {
        if (!IsOpen) return;
        var message = Wire.Decode(text);
        try
        {
            switch (message)
            {
                case null: Interlocked.Increment(ref DeserializeNull); break;
                case { T: "chat", Text: { } chat }:
                    Chat.Add(mine: false, chat);
                    ChatTextReceived?.Invoke(chat);
                    break;
                case { T: "clip", Text: { } clip }: ClipboardTextReceived?.Invoke(clip); break;
                default: Control?.Invoke(message); break;
            }
        }
        catch (Exception)
        {
            // A failing handler (e.g. an injector error) loses this message, not the link.
        }
    }

    private void OnBinary(byte[] message)
    {
        if (!IsOpen || message.Length == 0) return;
        Interlocked.Increment(ref BinReceived);
        Interlocked.Add(ref BinBytes, message.Length);
        try
        {
            switch (message[0])
            {
                case Wire.Files: Files.Receive(message); break;
                case Wire.ClipboardFiles: ClipboardFiles.Receive(message); break;
                default: Binary?.Invoke(message); break;
            }
        }
        catch (Exception)
        {
            Interlocked.Increment(ref BinException);
        }
    }
}
