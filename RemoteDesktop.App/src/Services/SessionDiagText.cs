using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Oturum tanılama satırını biçimlendirir: kaynak kare sayısı, alınan kare/sn ve KB/sn, yakalayıcı türü ve taşıma.
/// Bilinmeyen değerler <see cref="Missing"/> ile gösterilir.
/// </summary>
public static class SessionDiagText
{
    public const string Missing = "—";

    public static string Format(
        HostStats? host,
        (double FrameRate, double KbPerSec)? received,
        string transport)
    {
        // With no host stats, both the encoder and capture fields show Missing.
        string encoder = host?.EncodedFrames.ToString() ?? Missing;
        string capture = host is { } s ? CaptureKinds.Name(s.CaptureKind) : Missing;
        // Values are rounded to whole numbers and formatted with the current culture.
        string frames = received is { } r1 ? Math.Round(r1.FrameRate).ToString() : Missing;
        string kb = received is { } r2 ? Math.Round(r2.KbPerSec).ToString() : Missing;
        // A "?" transport counts as unknown, the same as a blank one.
        string tr = string.IsNullOrWhiteSpace(transport) || transport == "?" ? Missing : transport;
        return $"Kaynak: {encoder} kare/sn · Alınan: {frames} kare/sn · {kb} KB/sn · Yakalayıcı: {capture} · Taşıma: {tr}";
    }
}
