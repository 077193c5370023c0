namespace RemoteDesktop.App;

/// <summary>Uzak ekran görüntüsünün ölçekleme biçimi.</summary>
/// <remarks>
/// FitWindow is the zero value, so an unset field means fit to the window.
/// Explicit values keep the numbers stable if the members are stored or sent as integers.
/// </remarks>
public enum RemoteViewScale
{
    /// <summary>Pencereye sığacak şekilde küçültülür (varsayılan).</summary>
    FitWindow = 0,
    /// <summary>Gerçek boyutta (1:1 piksel) gösterilir; küçültme bulanıklaştırmayı giderir.</summary>
    Actual = 1,
}
