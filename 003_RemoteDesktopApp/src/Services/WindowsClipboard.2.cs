using System.Windows;
using System.Windows.Threading;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App.Services;

/// <summary>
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
    /// Panodaki dosya listesi (kopyalama niyeti — bkz. IClipboard.FilesCopied).
    /// </summary>
    public event Action<IReadOnlyList<string>>? FilesCopied;

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Compared against both polled and locally written text, so a value seen once is not reported
    /// again.
    /// </summary>
    private string? _lastSeen;
    /// <summary>
    /// Paths joined with '|' form the comparison key; a null value means the last poll had no file
    /// list.
    /// </summary>
    private string? _lastSeenFiles;

    public event Action<string>? TextCopied;

    public WindowsClipboard(TimeSpan? pollInterval = null)
    {
        // Background priority lets the polling wait behind input and rendering work on the
        // dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = pollInterval ?? TimeSpan.FromMilliseconds(250),
        };
        _timer.Tick += (_, _) => Poll();
    }

    public void Start()
    {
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
            var key = string.Join("|", files);
            if (key != _lastSeenFiles)
            {
                _lastSeenFiles = key;
                // Recording the text form here keeps the text branch from reporting it once the
                // file list is gone.
                _lastSeen = TryReadText();  // dosya metni (yolu) ayrı yayımlanmasın
                FilesCopied?.Invoke(files);
            }
            return;
        }
        // Clearing the key lets copying the same files again report them once more.
        _lastSeenFiles = null;

        var text = TryReadText();
        // Empty text and failed reads are ignored, so a locked clipboard never reports a change.
        if (string.IsNullOrEmpty(text) || text == _lastSeen) return;
        _lastSeen = text;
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
            return Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!Clipboard.ContainsFileDropList()) return null;
                var collection = Clipboard.GetFileDropList();
                var paths = new List<string>(collection.Count);
                foreach (var path in collection)
                    if (!string.IsNullOrEmpty(path)) paths.Add(path);
                return paths.Count > 0 ? paths : null;
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void SetText(string text)
    {
        // Text equal to the last seen value is not written back, which stops echo loops between
        // the two sides.
        if (string.IsNullOrEmpty(text) || text == _lastSeen) return;
        // Önce bunu yazıyoruz — yoksa Poll bizim yazdığımızı yeni bir kopya sanıp
        // geri yolluyordu.
        _lastSeen = text;

        Application.Current?.Dispatcher.Invoke(() =>
        {
            try { Clipboard.SetText(text); }
            catch (Exception) { /* pano başka süreç tarafından kilitliydi — sonrakine bırak */ }
        });
    }

    private static string? TryReadText()
    {
        // Pano başka bir süreççe kilitliyken ContainsText/GetText istisna fırlatır
        // — bunu sessizce yutmak gerekiyor, çökertmesi oturumu da düşürürdü.
        try
        {
            return Application.Current?.Dispatcher.Invoke(() =>
                Clipboard.ContainsText() ? Clipboard.GetText() : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only stops polling; the events keep their subscribers.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
