using System.Text.Json.Serialization;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Update;
using Preset = RemoteDesktop.Core.Session.QualityPreset;

namespace RemoteDesktop.Core.Settings;

/// <summary>
/// The program's settings, stored as JSON by the settings store and changed with <c>with</c>.
/// The salt is made once and kept: the session and persistent keys are both derived with it.
/// </summary>
public sealed record AppSettings(
    byte[] AuthSalt,
    byte[]? PersistentPasswordKey,
    int IdleTimeoutMinutes = 8,
    int FailureLimit = 5,
    bool AllowPrivacyMode = false,
    bool AllowRemoteRestart = false,
    int MaxConcurrentSessions = 1,
    int QualityPreset = 0,
    int QualityTargetFps = 0,
    bool QualityLossless = false,
    bool ShowSessionDiagnostics = false,
    UpdateChannel UpdateChannel = default,
    UpdateApplyMode UpdateApplyMode = default,
    ProxySettings? Proxy = null,
    string? FailedUpdateVersion = null,
    int[]? RevokedUpdateKeys = null,
    bool PersistentPasswordReviewed = false)
{
    /// <summary>Characters in a generated session password (the settings offer 6, 8 and 10).</summary>
    public int SessionPasswordLength { get; init; } = 8;

    /// <summary>Viewing bandwidth cap in KB/s; 0 = unlimited.</summary>
    public int QualityBandwidthKBps { get; init; }

    [JsonIgnore]
    public bool HasPersistentPassword => PersistentPasswordKey is { Length: > 0 };

    /// <summary>The stored viewing-quality fields as one sanitized value.</summary>
    [JsonIgnore]
    public QualityPrefs Quality =>
        new QualityPrefs((Preset)QualityPreset, QualityTargetFps, QualityBandwidthKBps, QualityLossless).Sanitize();
}
