/*
 * Classify compares the top-left 8×8 pixels of a captured frame with a checkerboard of 4×4 cells
 * and returns Open, Closed or Inconclusive. SelfCheckSession holds one such result for awaiting
 * callers and falls back to Inconclusive after a timeout. PrivacyOverlaySequence shows overlay
 * windows only after every window has accepted exclusion from capture.
 */
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Windows.Privacy;

/// <summary>
/// Gizlilik denetimi: yakalanan tam karenin sol üst köşesindeki 8×8 pixel'lik desen
/// <see cref="CellColor"/> ile karşılaştırılır.
/// </summary>
public static class PrivacySelfCheck
{
    public const int PatternSize = 8;
    private const int CellSize = 4;
    private const int MinMatches = 48;

    /// <summary>4×4'lük hücrelerin dama deseni rengi.</summary>
    public static (byte R, byte G, byte B) CellColor(int cellX, int cellY) =>
        (cellX + cellY) % 2 != 0
            ? ((byte)0,   (byte)255, (byte)0)
            : ((byte)255, (byte)0,   (byte)255);

    /// <summary><paramref name="bgra"/>, 32bpp kare; tam kare ve monitör boyutunda değilse ya da
    /// desen için yeterli veri yoksa sonuç belirsizdir.</summary>
    public static SelfCheckResult Classify(int monitorWidth, int monitorHeight,
        bool isFullFrame, int width, int height, ReadOnlySpan<byte> bgra, int stride)
    {
        if (!isFullFrame || width != monitorWidth || height != monitorHeight)
        {
            return SelfCheckResult.Inconclusive;
        }

        // Row 7 starts at 7 × stride and needs 8 pixels of 4 bytes, so the minimum length is
        // stride * 7 + 32. For stride 7680 that is 53,792 bytes.
        if (width < 8 || height < 8 || stride < width * 4 || bgra.Length < stride * 7 + 32)
        {
            return SelfCheckResult.Inconclusive;
        }

        var matches = 0;
        for (var y = 0; y < PatternSize; y++)
        {
            for (var x = 0; x < PatternSize; x++)
            {
                // x / 4 and y / 4 give cell 0 or 1. Cells (0,0) and (1,1) expect (255,0,255), and
                // the other two expect (0,255,0).
                var color = CellColor(x / CellSize, y / CellSize);
                var offset = y * stride + x * 4;
                // Bytes are in B, G, R order and alpha is ignored. Each channel must be within 39
                // of the expected value.
                if (Math.Abs(bgra[offset]     - color.B) < 40 &&
                    Math.Abs(bgra[offset + 1] - color.G) < 40 &&
                    Math.Abs(bgra[offset + 2] - color.R) < 40)
                {
                    matches++;
                }
            }
        }
        // Closed needs at least 48 of the 64 pixels to match.
        return matches < MinMatches ? SelfCheckResult.Open : SelfCheckResult.Closed;
    }
}

/// <summary>Denetim sonucunu bekler; süre dolarsa sonuç belirsizdir.</summary>
public sealed class SelfCheckSession : IDisposable
{
    private readonly Timer _timeout;
    private readonly TaskCompletionSource<SelfCheckResult> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SelfCheckSession(TimeSpan timeout)
    {
        // The timer fires once. Because both paths use TrySetResult, whichever of the timeout and
        // Submit comes first fixes the result, and the other is ignored.
        _timeout = new Timer(_ => _tcs.TrySetResult(SelfCheckResult.Inconclusive), null, timeout, Timeout.InfiniteTimeSpan);
    }

    public Task<SelfCheckResult> Result => _tcs.Task;

    public void Submit(SelfCheckResult result) => _tcs.TrySetResult(result);

    public void Dispose()
    {
        try
        {
            _timeout.Dispose();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Kapatma pencerelerini yalnız hepsi yakalamadan dışlanabildiyse gösterir.</summary>
public static class PrivacyOverlaySequence
{
    /// <summary>
    /// Exclusion is tried on every window before any is shown, so a single failure leaves all
    /// windows hidden. An empty list also gives false.
    /// </summary>
    public static bool TryShowAll(IReadOnlyList<IOverlayWindow> windows)
    {
        if (windows.Count == 0)
            return false;
        foreach (var window in windows)
        {
            if (!window.TryExclude())
                return false;
        }
        foreach (var window in windows)
            window.Show();
        return true;
    }
}
