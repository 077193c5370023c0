namespace RemoteDesktop.Windows.Power;

/// <summary>Makineyi yeniden başlatan işlem; <see cref="RestartHandler"/> bunu çağırır, sınamalar kendi
/// sürümünü verir.</summary>
public interface ISystemRestarter
{
    /// <summary>Yeniden başlatmayı başlatır. 0 başarı, başka bir değer Win32 hata kodudur.</summary>
    int Initiate(string comment);
}
