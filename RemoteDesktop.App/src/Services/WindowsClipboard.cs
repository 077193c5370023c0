using System.Windows;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App.Services;

/// <summary>
/// Panoyu zamanlayıcıyla yoklayarak yerel kopyalamaları bildirir ve uzak taraftan gelen metni panoya yazar. Metnin
/// iletilip iletilmeyeceğine <see cref="ClipboardSyncGate"/> karar verir; dosya kopyaları ayrıca bildirilir.
/// Windows panosu ile oturum üzerinden eşitleme arasındaki köprü.
/// Metin ve kopyalanan dosya listeleri izlenir.
/// </summary>
/// <remarks>
/// Panoda program dışı değişiklik bildiren bir olay yok. Bu yüzden pano varsayılan
/// olarak 250 ms'de bir okunuyor ve son görülenle karşılaştırılıyor.
/// </remarks>
public sealed class WindowsClipboard : IClipboard, IDisposable
{
    /// <summary>
    /// Background priority lets polling yield to UI work on the dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly ClipboardSyncGate _gate = new();
    /// <summary>
    /// Kept in the gate so text written by SetText counts as already seen and is not sent back to
    /// the remote side.
    /// </summary>
    private string? _lastSeen
    {
        get => _gate.LastSeen;
        set => _gate.LastSeen = value;
    }
    /// <summary>
    /// Paths joined with '|' form the comparison key; a null value means the last poll had no file
    /// list.
    /// </summary>
    private string? _lastSeenFiles;

    /// <summary>Panoya bir metin yazıldı ve <see cref="ClipboardSyncGate"/> onu iletmeyi uygun gördü. İzlemeden
    /// hariç tutulan (sır) metin buraya düşmez.</summary>
    public event Action<string>? TextCopied;

    /// <summary>Panoya en az bir dosya kopyalandı. Aynı dosya listesi art arda bildirilmez.</summary>
    /// <remarks>
    /// Panodaki dosya listesi (kopyalama niyeti — bkz. IClipboard.FilesCopied).
    /// </remarks>
    public event Action<IReadOnlyList<string>>? FilesCopied;

    /// <summary>
    /// Polls every 250 ms unless another interval is given.
    /// </summary>
    public WindowsClipboard(TimeSpan? pollInterval = null)
    {
        // Background priority lets the polling wait behind input and rendering work on the
        // dispatcher.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = pollInterval ?? TimeSpan.FromMilliseconds(250),
        };
        _timer.Tick += (_, _) => Poll();
    }

    public void Start()
    {
        // Content already on the clipboard at start is taken as seen and is never forwarded.
        // Bağlantı kurulurken panoda ne varsa onu eski saymak gerek — aksi halde
        // karşı taraf bağlanır bağlanmaz bizim panomuz gidiyordu.
        _lastSeen = TryReadText();
        _timer.Start();
    }

    private void Poll()
    {
        // Dosya listesi metinden önce denetlenir — dosya kopyalanınca pano aynı
        // anda hem dosya listesini hem de karakter hâlini tutar; sırayı ters
        // çevirmek, dosya kopyalandı olayını metin olarak bildirtecekti.
        var files = TryReadFiles();
        if (files is not null)
        {
            // Dosya listesi değiştiyse bildirilir; aynı liste ("a.txt|b.txt" anahtarıyla) tekrar bildirilmez.
            // Dosya kopyası metin yoluna gitmez; panodaki metin yalnız son görülen olarak kaydedilir.
            var key = string.Join("|", files);
            // The key depends on order, so the same files in a different order are reported again.
            if (key != _lastSeenFiles)
            {
                _lastSeenFiles = key;
                // Recording the text means any text that comes with the files is not forwarded on
                // a later poll.
                _lastSeen = TryReadText();  // dosya metni (yolu) ayrı yayımlanmasın
                FilesCopied?.Invoke(files);
            }
            return;
        }
        // Clearing this lets the same file list be reported again after something else is copied.
        _lastSeenFiles = null;

        var (text, excluded) = TryReadTextAndExcluded();
        // excluded: metin izlemeden hariç tutulmak üzere işaretlenmiş (örn. yerel sır kopyası).
        if (!_gate.ShouldForward(text, excluded))
            return;

        TextCopied?.Invoke(text);
    }

    /// <summary>
    /// Panoda dosya listesi varsa tam listesi, yoksa null (bkz. IClipboard.FilesCopied —
    /// yol listesi metin gibi geçirilemez).
    /// </summary>
    private static IReadOnlyList<string>? TryReadFiles()
    {
        try
        {
            // Clipboard access must happen on the STA UI thread; with no running Application the
            // result is null.
            // With no Application the result is null, which is treated as no files.
            return Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!Clipboard.ContainsFileDropList()) return null;
                var raw = Clipboard.GetFileDropList();
                var list = new List<string>(raw.Count);
                foreach (var p in raw)
                    if (!string.IsNullOrEmpty(p)) list.Add(p);
                // A list holding only empty entries counts as no files.
                return list.Count > 0 ? list : null;
            });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("WindowsClipboard.TryReadFiles: " + ex.Message);
            return null;
        }
    }

    public void SetText(string text)
    {
        // Empty text and the last seen text are skipped, so echoes do not loop.
        if (string.IsNullOrEmpty(text) || text == _lastSeen) return;
        // Set before writing, so the next poll does not forward it even if the write fails.
        // Önce bunu yazıyoruz — yoksa Poll bizim yazdığımızı yeni bir kopya sanıp
        // geri yolluyordu.
        _lastSeen = text;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            try { Clipboard.SetText(text); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine("WindowsClipboard.SetText: " + ex.Message); } /* pano başka süreç tarafından kilitliydi — sonrakine bırak */
        });
    }

    private static (string? Text, bool Excluded) TryReadTextAndExcluded()
    {
        try
        {
            return Application.Current?.Dispatcher.Invoke(() =>
            {
                // Only the format's presence is checked, not its content.
                var excluded = Clipboard.ContainsData(ClipboardSyncGate.ExcludeFormat);
                return (Clipboard.ContainsText() ? Clipboard.GetText() : null, excluded);
            }) ?? (null, false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("WindowsClipboard.TryReadTextAndExcluded: " + ex.Message);
            return (null, false);
        }
    }

    private static string? TryReadText()
    {
        // Pano başka bir süreççe kilitliyken ContainsText/GetText istisna fırlatır
        // — bunu sessizce yutmak gerekiyor, çökertmesi oturumu da düşürürdü.
        try
        {
            return Application.Current?.Dispatcher.Invoke(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("WindowsClipboard.TryReadText: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Only stops polling; subscribers stay attached.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
