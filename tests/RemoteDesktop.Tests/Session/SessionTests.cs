/*
 * Runs whole sessions from end to end. A viewer SessionManager and a host HostSession sign in to
 * the test signalling server, meet through relay peers over their signalling clients, and exchange
 * frames, input, sound, chat, clipboard text and files. The host's devices are scripted: a 64×48
 * screen whose top-left corner changes, an input sink that records events, a sound source that
 * emits one fixed packet every 20 ms, and an ECDSA host key that can be replaced. The Signal
 * helpers turn an event into a task that every test bounds by Wait. The time-limit tests give the
 * host a TimeProvider whose clock can be pushed forward.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Codec;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Signaling;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.SignalR;

namespace RemoteDesktop.Tests.Session;

/// <summary>
/// A viewer (SessionManager over the real SignalR client) and a host (HostSession) meet through the
/// stand-in server; the host's screen, input and sound devices are the fakes below.
/// </summary>
public sealed class SessionTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>
{
    /// <summary>
    /// Every host in this class derives its session key from this password with a fresh salt.
    /// </summary>
    private const string Password = "K7M4P2Q9";
    /// <summary>
    /// The upper bound on every wait for an event, so a broken session fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task SignsInThenStreamsFramesSoundAndTakesInput()
    {
        var host = await StartHostAsync();
        var (viewer, _) = await ViewerAsync();
        var frames = new BlockingCollection<byte[]>();
        var managed = await viewer.ConnectAsync(host.Id, Password);
        var session = managed.Session;
        session.FrameReady += f => frames.Add(f.Bgra.ToArray());
        var signedIn = Signal(h => session.Authenticated += h);
        await signedIn.WaitAsync(Wait);

        // The first frames arrive as they were captured: a full frame, then changed rectangles.
        var hostSession = host.Sessions.Single();
        // The first three frames the viewer gets must match, byte for byte, the first three
        // captured: one full frame, then two where only the corner changed.
        for (var i = 0; i < 3; i++)
        {
            Assert.True(frames.TryTake(out var got, Wait));
            Assert.Equal(host.Capturer.Produced[i], got);
        }

        // (32, 12) on a 64×48 image is (0.5, 0.25), and the host injects it together with the
        // monitor rect built from origin (100, 200) and size 64×48.
        session.SendInput(CoordinateMapper.MouseMove(32, 12, 64, 48));
        session.SendInput(new InputEvent { Type = InputEventType.Key, KeyCode = 0x41, IsPressed = true });
        Assert.True(host.Injector.Events.TryTake(out var move, Wait));
        Assert.Equal((InputEventType.MouseMove, 0.5, 0.25), (move.Input.Type, move.Input.X, move.Input.Y));
        Assert.Equal(new ScreenRect(100, 200, 64, 48), move.Monitor);
        Assert.True(host.Injector.Events.TryTake(out var key, Wait));
        Assert.Equal((InputEventType.Key, 0x41, true), (key.Input.Type, key.Input.KeyCode, key.Input.IsPressed));

        // Sound flows only after the viewer turns it on; the host reports the change, then the
        // viewer's player receives the source's packet unchanged.
        var streaming = Signal<bool>(h => hostSession.AudioStreamingChanged += h);
        Assert.True(session.SetAudioEnabled(true));
        Assert.True(await streaming.WaitAsync(Wait));
        Assert.True(viewer.AudioPlayerFactory is Speakers speakers && speakers.Packets.TryTake(out var packet, Wait)
                    && packet.Opus.SequenceEqual(FakeSound.Packet));
        viewer.CloseAll();
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndRepeatedFailuresLockOut()
    {
        var host = await StartHostAsync();
        var (viewer, _) = await ViewerAsync();
        // Every attempt opens a new session, and all of them go through the host's single
        // AuthGate, so the failures add up to the lockout.
        for (var attempt = 1; attempt <= AuthGate.FailureLimit; attempt++)
            Assert.Equal(AuthResult.BadPassword, await FailedSignInAsync(viewer, host.Id, "yanlis" + attempt));
        // Locked now: even the right password is refused for a while.
        Assert.Equal(AuthResult.LockedOut, await FailedSignInAsync(viewer, host.Id, Password));
        // No host session got past sign-in.
        Assert.All(host.Sessions, s => Assert.False(s.IsAuthenticated));
    }

    [Fact]
    public async Task ChangedHostKeyRaisesTheMismatch()
    {
        var host = await StartHostAsync();
        var (viewer, _) = await ViewerAsync();
        // The first sign-in pins the host's public key in the viewer's known-host store.
        var first = await viewer.ConnectAsync(host.Id, Password);
        await Signal(h => first.Session.Authenticated += h).WaitAsync(Wait);
        viewer.Close(first.SessionId);
        var pinned = host.Key.PublicKey();

        // After the key is replaced, the next connection reports a mismatch with both keys and
        // then fails sign-in as HostKeyChanged.
        host.Key.Replace();
        var second = await viewer.ConnectAsync(host.Id, Password);
        var mismatch = Signal<HostKeyMismatch>(h => second.Session.HostKeyMismatchDetected += h);
        var failed = Signal<AuthResult>(h => second.Session.AuthenticationFailed += h);
        var seen = await mismatch.WaitAsync(Wait);
        Assert.Equal((host.Id, PinCheck.HostKeyMismatch), (seen.TargetDeviceId, seen.Kind));
        Assert.Equal(pinned, seen.PinnedKey);
        Assert.Equal(host.Key.PublicKey(), seen.PresentedKey);
        Assert.Equal(AuthResult.HostKeyChanged, await failed.WaitAsync(Wait));
    }

    [Fact]
    public async Task ChatAndClipboardTextGoBothWays()
    {
        var host = await StartHostAsync();
        var (viewer, _) = await ViewerAsync();
        var session = (await viewer.ConnectAsync(host.Id, Password)).Session;
        await Signal(h => session.Authenticated += h).WaitAsync(Wait);
        var hostSession = host.Sessions.Single();

        var hostChat = Signal<string>(h => hostSession.ChatTextReceived += h);
        var hostClip = Signal<string>(h => hostSession.ClipboardTextReceived += h);
        // SendChatText reports whether the line was accepted; SendClipboardText returns nothing to
        // check.
        Assert.True(session.SendChatText("Merhaba"));
        session.SendClipboardText("panodaki metin");
        Assert.Equal("Merhaba", await hostChat.WaitAsync(Wait));
        Assert.Equal("panodaki metin", await hostClip.WaitAsync(Wait));

        var viewerChat = Signal<string>(h => session.ChatTextReceived += h);
        var viewerClip = Signal<string>(h => session.ClipboardTextReceived += h);
        Assert.True(hostSession.SendChatText("Selam"));
        hostSession.SendClipboardText("karşıdan metin");
        Assert.Equal("Selam", await viewerChat.WaitAsync(Wait));
        Assert.Equal("karşıdan metin", await viewerClip.WaitAsync(Wait));

        // The viewer's chat is closed, so the line counts as unread until it is read.
        Assert.Equal(1, session.Chat.UnreadCount);
        session.Chat.MarkRead();
        Assert.Equal(0, session.Chat.UnreadCount);
        // The chat keeps the lines from both sides in the order they were sent.
        Assert.Equal(new[] { "Merhaba", "Selam" }, session.Chat.Lines.Select(l => l.Text));
        viewer.CloseAll();
    }

    [Fact]
    public async Task FileArrivesIntactAndIsRefusedWithoutDownloadFolder()
    {
        var folder = Directory.CreateTempSubdirectory("rd-files-").FullName;
        var source = Path.Combine(Directory.CreateTempSubdirectory("rd-send-").FullName, "rapor.bin");
        // Random content, so the byte-for-byte comparison catches any corruption.
        var content = RandomNumberGenerator.GetBytes(300_000);
        await File.WriteAllBytesAsync(source, content);
        try
        {
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var dialogOpen = new ManualResetEventSlim();
            // The handler waits like an open dialog, longer than the chat line below may take.
            var host = await StartHostAsync(folder, s => s.FilesReady += f => f.FileReceived += p =>
            {
                received.TrySetResult(p);
                // Blocks the receive callback for up to twice Wait, until the test sets
                // dialogOpen.
                dialogOpen.Wait(Wait * 2);
            });
            var (viewer, _) = await ViewerAsync();
            var session = (await viewer.ConnectAsync(host.Id, Password)).Session;
            await Signal(h => session.Authenticated += h).WaitAsync(Wait);
            double lastRatio = 0;
            // The last progress ratio must reach exactly 1 once the send completes.
            session.Files!.OutgoingProgress += p => lastRatio = p.Ratio;
            await session.Files.SendFileAsync(source).WaitAsync(Wait);
            var saved = await received.Task.WaitAsync(Wait);
            Assert.Equal(Path.Combine(folder, "rapor.bin"), saved);
            Assert.Equal(content, await File.ReadAllBytesAsync(saved));
            Assert.Equal(1, lastRatio);
            // The chat line must arrive while the file handler is still blocked, so a pending file
            // dialog does not hold up other messages.
            var chat = Signal<string>(h => host.Sessions.Single().ChatTextReceived += h);
            Assert.True(session.SendChatText("sonraki"));
            Assert.Equal("sonraki", await chat.WaitAsync(Wait));
            dialogOpen.Set();
            viewer.CloseAll();

            // A host with no download folder refuses the file, and the sender gets an IOException
            // carrying the host's refusal message.
            var closedHost = await StartHostAsync(downloadDirectory: null);
            var other = (await viewer.ConnectAsync(closedHost.Id, Password)).Session;
            await Signal(h => other.Authenticated += h).WaitAsync(Wait);
            var refused = await Assert.ThrowsAsync<IOException>(() => other.Files!.SendFileAsync(source).WaitAsync(Wait));
            Assert.Contains("kapalı", refused.Message);
            viewer.CloseAll();
        }
        finally
        {
            Directory.Delete(folder, true);
            Directory.Delete(Path.GetDirectoryName(source)!, true);
        }
    }

    [Fact]
    public async Task SessionLimitEndsTheSessionAndNoSettingLiftsIt()
    {
        var clock = new ShiftedClock();
        // Only the host's clock is shifted, and setup runs before StartAsync so the session uses
        // it from the start.
        var host = await StartHostAsync(setup: s => s.Clock = clock);
        var (viewer, _) = await ViewerAsync();
        var session = (await viewer.ConnectAsync(host.Id, Password)).Session;
        await Signal(h => session.Authenticated += h).WaitAsync(Wait);
        var hostSession = host.Sessions.Single();
        var hostExpired = Signal(h => hostSession.SessionExpired += h);
        var viewerExpired = Signal(h => session.SessionExpired += h);

        // At 59 minutes the session must still be running; the 1.5 s delay gives a limit check
        // time to act if it were wrong.
        clock.Offset = TimeSpan.FromMinutes(59);
        await Task.Delay(1500);
        Assert.False(hostSession.IsStopping);

        // At one hour both sides report expiry and stop.
        clock.Offset = TimeSpan.FromHours(1);
        await hostExpired.WaitAsync(Wait);
        await viewerExpired.WaitAsync(Wait);
        Assert.True(hostSession.IsStopping);
        Assert.True(session.IsStopped);

        // Nothing public can lift the limit: no public time setting on the sessions or the settings.
        foreach (var type in new[] { typeof(HostSession), typeof(ClientSession), typeof(SessionManager), typeof(AppSettings) })
            Assert.DoesNotContain(type.GetProperties(), p => p.SetMethod is { IsPublic: true }
                && (p.PropertyType == typeof(TimeSpan) || p.PropertyType == typeof(TimeProvider) || p.Name.Contains("Expir")));
    }

    [Fact]
    public async Task HostSessionThatIsNotSignedInWithinTheLimitStops()
    {
        var clock = new ShiftedClock();
        var host = await StartHostAsync(setup: s => s.Clock = clock);
        // A bare signalling client asks for a session and never sends a proof.
        var (client, _) = await server.SignInNewAsync();
        // A viewer that gives up before it sends its proof.
        await client.RequestSessionAsync(host.Id);
        while (host.Sessions.IsEmpty) await Task.Delay(20);
        var hostSession = host.Sessions.Single();
        var stopped = Signal(h => hostSession.Stopped += h);
        // Before SignInLimit has passed, the host keeps waiting.
        await Task.Delay(1500);
        Assert.False(hostSession.IsStopping);

        // Moving the clock by exactly SignInLimit stops the session that never signed in.
        clock.Offset = HostSession.SignInLimit;
        await stopped.WaitAsync(Wait);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task SessionThatEndedOnItsOwnIsEndedAtTheHub()
    {
        var host = await StartHostAsync();
        var (viewer, client) = await ViewerAsync();
        // A wrong password ends the session at the host; after the handoff flush delay plus one
        // second, the hub must have ended it too.
        var managed = await viewer.ConnectAsync(host.Id, "yanlis");
        await Signal<AuthResult>(h => managed.Session.AuthenticationFailed += h).WaitAsync(Wait);
        await Task.Delay(ReconnectPolicy.HandoffFlushDelay + TimeSpan.FromSeconds(1));

        // The host goes offline: a session still open at the hub would be redialled from here.
        var reconnect = Signal<string>(h => client.PeerReconnectNeeded += h);
        // If the hub still held the session, the host going offline would raise
        // PeerReconnectNeeded on the viewer's client.
        await host.Client.DisposeAsync();
        await Task.Delay(1000);
        Assert.False(reconnect.IsCompleted);
    }

    /// <summary>
    /// Opens a session with the given password, returns the first failure it reports and closes it,
    /// so the next attempt starts afresh.
    /// </summary>
    private static async Task<AuthResult> FailedSignInAsync(SessionManager viewer, string hostId, string password)
    {
        var managed = await viewer.ConnectAsync(hostId, password);
        var result = await Signal<AuthResult>(h => managed.Session.AuthenticationFailed += h).WaitAsync(Wait);
        viewer.Close(managed.SessionId);
        return result;
    }

    /// <summary>
    /// Signs in a new device as the viewer; every session it opens uses a relay peer as initiator
    /// over its own signalling client, pins hosts in memory and plays sound into Speakers.
    /// </summary>
    private async Task<(SessionManager Manager, SignalRSignalingClient Client)> ViewerAsync()
    {
        var (client, identity) = await server.SignInNewAsync();
        var manager = new SessionManager(client, (_, sessionId, _) =>
            new ServerRelayPeer(sessionId, initiator: true, new SignalingRelayChannel(client, sessionId)))
        {
            OwnDeviceId = identity.Id, KnownHosts = new KnownHostStore(new MemoryPins()), AudioPlayerFactory = new Speakers(),
        };
        return (manager, client);
    }

    /// <summary>A signed-in host device that answers every incoming session, as MainWindow does.</summary>
    private async Task<FakeHost> StartHostAsync(string? downloadDirectory = null, Action<HostSession>? setup = null)
    {
        // Each host gets a fresh salt and one AuthGate shared by all its sessions.
        var (client, identity) = await server.SignInNewAsync();
        var salt = PasswordVerifier.CreateSalt();
        var host = new FakeHost(identity.Id, new AuthGate(PasswordVerifier.DeriveKey(Password, salt), salt), client);
        // Each incoming session gets a HostSession over the same screen, input sink, gate and key;
        // setup runs before StartAsync, which is started without awaiting it.
        client.IncomingSession += (sessionId, from) =>
        {
            var session = new HostSession(
                new ServerRelayPeer(sessionId, initiator: false, new SignalingRelayChannel(client, sessionId)),
                new SignalingSessionChannel(client, sessionId), host.Capturer, host.Injector, host.Gate,
                downloadDirectory: downloadDirectory, audioSource: new FakeSound(), ownDeviceId: identity.Id,
                hostKeyStore: host.Key) { PeerDeviceId = from };
            setup?.Invoke(session);
            host.Sessions.Add(session);
            _ = session.StartAsync();
        };
        return host;
    }

    /// <summary>
    /// Turns a parameterless event into a task that its first raise completes; continuations run
    /// asynchronously, so the test never runs on the raiser's thread.
    /// </summary>
    private static Task Signal(Action<Action> subscribe)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(() => tcs.TrySetResult());
        return tcs.Task;
    }

    /// <summary>
    /// Same as Signal, carrying the event's first value; later raises are ignored by TrySetResult.
    /// </summary>
    private static Task<T> Signal<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task;
    }

    private sealed record FakeHost(string Id, AuthGate Gate, SignalRSignalingClient Client)
    {
        /// <summary>
        /// Filled by the IncomingSession handler while the tests read it.
        /// </summary>
        public ConcurrentBag<HostSession> Sessions { get; } = [];
        public FakeScreen Capturer { get; } = new();
        public Keyboard Injector { get; } = new();
        public HostKeys Key { get; } = new();
    }

    /// <summary>A 64×48 screen at (100, 200): a full first frame, then an 8×8 corner that changes.</summary>
    private sealed class FakeScreen : IScreenCapturer
    {
        /// <summary>
        /// Each byte is its index times 7, wrapped to a byte, so the frame is not uniform.
        /// </summary>
        private readonly byte[] _pixels = Enumerable.Range(0, 64 * 48 * 4).Select(i => (byte)(i * 7)).ToArray();
        private int _count;
        public List<byte[]> Produced { get; } = [];
        public int ScreenWidth => 64;
        public int ScreenHeight => 48;
        public int MonitorCount => 1;
        public int CurrentMonitor => 0;
        public (int X, int Y) CurrentMonitorOrigin => (100, 200);
        public IReadOnlyList<MonitorDescriptor> GetMonitors() => [new(0, 64, 48, true)];
        public void SelectMonitor(int index) { }
        public void Dispose() { }

        /// <summary>
        /// Each call sleeps 20 ms and numbers itself. From the second call on, it paints the
        /// top-left 8×8 block with that number, so call 2 writes 2 into the first 32 bytes of rows
        /// 0 to 7.
        /// </summary>
        public CapturedFrame? TryCaptureFrame(int timeoutMs = 100)
        {
            Thread.Sleep(20);
            // One lock guards _count, _pixels and Produced together.
            lock (Produced)
            {
                var n = ++_count;
                if (n > 1)
                    for (var row = 0; row < 8; row++) Array.Fill(_pixels, (byte)n, row * 64 * 4, 8 * 4);
                // Only the first ten frames are kept for comparison.
                if (Produced.Count < 10) Produced.Add(_pixels.ToArray());
                // Hands out a copy so later paints leave frames already sent unchanged; a null
                // dirty list marks the first frame as full.
                return new CapturedFrame(64, 48, _pixels.ToArray(), n == 1 ? null : [new ScreenRect(0, 0, 8, 8)]);
            }
        }
    }

    private sealed class Keyboard : IInputInjector
    {
        /// <summary>
        /// A blocking collection, so the test can wait for injected events.
        /// </summary>
        public BlockingCollection<(InputEvent Input, ScreenRect Monitor)> Events { get; } = new();
        public bool SupportsSecureAttention => false;
        public void Inject(InputEvent input, ScreenRect monitor) => Events.Add((input, monitor));
    }

    private sealed class HostKeys : IHostKeyStore
    {
        /// <summary>
        /// A P-256 key; Replace swaps in a new one, so the public key no longer matches an earlier
        /// pin.
        /// </summary>
        private ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public void Replace() => _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public byte[]? PublicKey() => _key.ExportSubjectPublicKeyInfo();
        public byte[]? Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);
    }

    private sealed class FakeSound : IAudioSource
    {
        public static readonly byte[] Packet = [0xFC, 1, 2, 3];
        private Timer? _timer;
        public event Action<byte[]>? PacketReady;
        public bool Start()
        {
            // The timer fires at once and then every 20 ms until Stop disposes it.
            _timer = new Timer(_ => PacketReady?.Invoke(Packet), null, 0, 20);
            return true;
        }
        public void Stop() => _timer?.Dispose();
        public void Dispose() => Stop();
    }

    private sealed class Speakers : IAudioPlayerFactory, IAudioPlayer
    {
        public BlockingCollection<AudioPacket> Packets { get; } = new();
        /// <summary>
        /// Serves as both the player and the voice player, so every packet ends up in Packets.
        /// </summary>
        public IAudioPlayer? TryCreate() => this;
        public IAudioPlayer? TryCreateVoice() => this;
        public void Enqueue(AudioPacket packet) => Packets.Add(packet);
        public void Dispose() { }
    }

    private sealed class MemoryPins : IKnownHostPersistence
    {
        /// <summary>
        /// Load and Save copy the list, so callers never share it with the store.
        /// </summary>
        private List<KnownHost> _hosts = [];
        public IReadOnlyList<KnownHost> Load() => _hosts.ToList();
        public void Save(IReadOnlyList<KnownHost> hosts) => _hosts = hosts.ToList();
    }

    private sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan Offset { get; set; }
        /// <summary>
        /// Real time plus Offset, so a test jumps ahead by setting Offset while time keeps running.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
    }
}
