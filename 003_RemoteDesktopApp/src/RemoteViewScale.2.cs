namespace RemoteDesktop.App;

/// <summary>Uzak ekran görüntüsünün ölçekleme biçimi.</summary>
public enum RemoteViewScale
{
    /// <summary>
    /// Explicit values keep the numbers stable if the members are stored or sent as integers.
    /// </summary>
    Fit = 0,
    Actual = 1,
}
