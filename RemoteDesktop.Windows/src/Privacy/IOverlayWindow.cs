namespace RemoteDesktop.Windows.Privacy;

/// <summary>Gizlilik kapatmasının bir monitörü örten penceresi.</summary>
public interface IOverlayWindow
{
    /// <summary>Pencereyi ekran yakalamasından dışlar (uzak taraf altındaki masaüstünü görür).</summary>
    bool TryExclude();
    void Show();
}
