using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Parola gibi sır değerleri panoya yalnız yerel olarak kopyalar.
/// <para><b>1) Uzak tarafa gitmemeli</b> — yazılan veriye <c>ExcludeClipboardContentFromMonitorProcessing</c> biçimi
/// eklenir; <see cref="WindowsClipboard"/> bu biçimi taşıyan metni iletmez. Ayrıca Windows pano geçmişine ve bulut
/// panosuna alınmaması istenir.</para>
/// <para><b>2) Panoda kalmamalı</b> — <see cref="CopyLocalOnly"/> <see cref="ClearAfter"/> sonra panoyu, içinde hâlâ
/// aynı sır varsa temizler (<see cref="ClearIfStillSecret"/>).</para>
/// </summary>
public static class SecretClipboard
{
    /// <summary>Sır panoda bu kadar kaldıktan sonra silinir.</summary>
    public static readonly TimeSpan ClearAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Only one secret is tracked at a time; a new copy replaces it and restarts the countdown.
    /// </summary>
    private static DispatcherTimer? _timer;
    private static string? _pending;

    /// <summary>Sırrı yalnız yerel panoya kopyalar; pano eşitlemesi onu uzak tarafa göndermez.</summary>
    public static bool CopyLocalOnly(string text)
    {
        // Değer olduğu gibi yazılır; kırpma ya da normalleştirme yapılmaz.
        try
        {
            var payload = new DataObject();
            payload.SetText(text);
            // WindowsClipboard only checks whether this format is present, not what it holds.
            payload.SetData(ClipboardSyncGate.ExcludeFormat, new MemoryStream([1, 0, 0, 0]));
            payload.SetData("CanIncludeInClipboardHistory", new MemoryStream([0, 0, 0, 0]));
            payload.SetData("CanUploadToCloudClipboard", new MemoryStream([0, 0, 0, 0]));
            // With copy: true the data stays on the clipboard after the process exits.
            Clipboard.SetDataObject(payload, copy: true);
        }
        catch (ExternalException)
        {
            // Başka bir süreç panoyu kilitlemiş; kopyalama başarısız sayılır.
            return false;
        }

        // Önceki zamanlayıcı iptal edilir; süre her kopyalamada yeniden başlar.
        StopTimer();
        // Reached only after a successful write. A failed copy returns early and leaves any
        // earlier secret's timer running.
        _pending = text;
        _timer = new DispatcherTimer { Interval = ClearAfter };
        _timer.Tick += OnTick;
        _timer.Start();
        return true;
    }

    private static void OnTick(object? sender, EventArgs e) => ClearIfStillSecret();

    /// <summary>
    /// Panoyu yalnız hâlâ aynı sırrı taşıyorsa temizler; kullanıcının sonradan kopyaladığı başka veriye dokunmaz.
    /// </summary>
    public static void ClearIfStillSecret()
    {
        // State is reset before the clipboard is touched, so a locked clipboard is not retried and
        // a second call does nothing.
        var expected = _pending;
        StopTimer();
        _pending = null;
        if (expected is null) return;

        try
        {
            // The clipboard is cleared only when it still holds the expected text; any non-text
            // content is passed as null.
            if (ClipboardSyncGate.ShouldClear(expected,
                Clipboard.ContainsText() ? Clipboard.GetText() : null))
                Clipboard.Clear();
        }
        catch (ExternalException)
        {
            // Pano kilitli; bu sefer temizlenemedi.
        }
    }

    private static void StopTimer()
    {
        if (_timer is null) return;
        _timer.Stop();
        // Unsubscribing lets the dropped timer keep no reference to the handler.
        _timer.Tick -= OnTick;
        _timer = null;
    }
}
