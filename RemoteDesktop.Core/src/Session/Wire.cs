using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Session;

/// <summary>
/// One control message of the session protocol, sent as JSON; a message sets only the fields it uses.
/// <para>Handshake, through the signalling channel with <see cref="T"/> as the signal type: viewer
/// "hello" (resend the challenge), host "challenge" (protocol, salt, challenge, version), viewer
/// "auth" (proof, its own challenge, version), host "auth-ok" (proof, host key, signature) or
/// "auth-fail" (result), viewer "ready" (caps); "offer"/"answer"/"ice" set up the peer link after
/// the proof; "busy" comes from a host that cannot take the session.</para>
/// <para>After sign-in, text on the peer link. Host: "caps", "monitors", "stats", "audio-state",
/// "host-mic", "mic-rejected", "privacy-state", "restart-state", "input-blocked", "handoff",
/// "expired". Viewer: "input", "select", "quality", "codec-off", "audio", "mic", "privacy",
/// "restart". Both: "chat", "clip". Binary messages start with a kind byte (<see cref="Wire"/>).</para>
/// </summary>
internal sealed record Ctl(string T)
{
    public string? Text { get; init; }
    public int N { get; init; }
    public bool On { get; init; }
    public byte[]? Salt { get; init; }
    public byte[]? Challenge { get; init; }
    public byte[]? Proof { get; init; }
    public byte[]? Key { get; init; }
    public byte[]? Signature { get; init; }
    public string[]? Caps { get; init; }
    public InputEvent? Input { get; init; }
    public QualityPrefs? Quality { get; init; }
    public MonitorDescriptor[]? Monitors { get; init; }
    public HostStats? Stats { get; init; }
    public PrivacyState? Privacy { get; init; }
    public RestartState? Restart { get; init; }
}

/// <summary>Constants and encoding shared by <see cref="HostSession"/> and <see cref="ClientSession"/>.</summary>
internal static class Wire
{
    /// <summary>Protocol version 2: the host proves the password and signs with its host key.</summary>
    public const int Protocol = 2;

    /// <summary>A session ends one hour after it starts, on both sides; nothing changes this.</summary>
    public static readonly TimeSpan SessionLimit = TimeSpan.FromHours(1);

    /// <summary>First byte of a binary message on the peer link.</summary>
    public const byte Frame = 1, Video = 2, Audio = 3, Voice = 4, Cursor = 5, Files = 0x10, ClipboardFiles = 0x11;

    /// <summary>Capability names the two sides announce ("ready" from the viewer, "caps" from the host).</summary>
    public const string H264 = "h264", VoiceOut = "voice", AudioCap = "audio", PrivacyCap = "privacy",
        RestartCap = "restart", SecureAttentionCap = "sas", QualityCap = "quality", MicCap = "mic";

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    public static string Encode(Ctl message) => JsonSerializer.Serialize(message, Json);

    /// <summary>Null for text that is not a control message.</summary>
    public static Ctl? Decode(string text)
    {
        try { return JsonSerializer.Deserialize<Ctl>(text, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>A binary message: <paramref name="kind"/>, then what <paramref name="body"/> writes.</summary>
    public static byte[] Binary(byte kind, Action<BinaryWriter> body)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            w.Write(kind);
            body(w);
        }
        return ms.ToArray();
    }

    /// <summary>Reads a binary message after its kind byte.</summary>
    public static BinaryReader Reader(byte[] msg) => new(new MemoryStream(msg, 1, msg.Length - 1, writable: false));

    /// <summary>What the host signs with its host key: its id and both challenges of this sign-in.</summary>
    public static byte[] HostKeyData(string? hostId, byte[] hostChallenge, byte[] viewerChallenge) =>
        [.. System.Text.Encoding.UTF8.GetBytes("rd-host-key:" + hostId + ":"), .. hostChallenge, .. viewerChallenge];
}
