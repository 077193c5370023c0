namespace RemoteDesktop.Windows.Power;

/// <summary>Geri sayımın sonucu: pencere sonuç vermeden kapandı, süre doldu ya da iptal edildi.</summary>
public enum CountdownResult { Failed, Restart, Cancelled }

/// <summary>Yeniden başlatmadan önce yerel kullanıcıya gösterilen, iptal edilebilir geri sayım.</summary>
public interface ICountdownUi
{
    /// <summary>Geri sayım bitene, iptal edilene ya da <paramref name="cancel"/> tetiklenene kadar bekler.</summary>
    CountdownResult Show(string maskedPeer, int seconds, CancellationToken cancel);
}
