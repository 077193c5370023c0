namespace RemoteDesktop.App.Services;

/// <summary>
/// Birikimli sayaçlardan (kare, bayt) anlık hız hesaplar (kare/sn, KB/sn). İlk örnek yalnız taban olarak alınır ve
/// null döner. Sayaç geri sarılırsa eksi hız yerine null döner ve yeni taban alınır.
/// </summary>
public sealed class DiagRateMeter
{
    private long _lastMs = -1, _lastFrames, _lastBytes;

    public (double FrameRate, double KbPerSec)? Sample(long frames, long bytes, long nowMs)
    {
        // A clock that has not moved also resets the base, which avoids dividing by zero.
        if (_lastMs < 0 || nowMs <= _lastMs || frames < _lastFrames || bytes < _lastBytes)
        {
            _lastFrames = frames; _lastBytes = bytes; _lastMs = nowMs;
            return null;
        }

        double sec = (nowMs - _lastMs) / 1000.0;
        // For example, 300 frames and 1 048 576 bytes over 2000 ms give 150 frames/s and 512 KB/s.
        var rate = ((frames - _lastFrames) / sec, (bytes - _lastBytes) / 1024.0 / sec);
        _lastFrames = frames; _lastBytes = bytes; _lastMs = nowMs;
        return rate;
    }
}
