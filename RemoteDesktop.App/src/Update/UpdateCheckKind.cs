namespace RemoteDesktop.App.Update;

/// <summary>Güncelleme denetiminin sonucu.</summary>
internal enum UpdateCheckKind
{
    /// <summary>Gösterilecek bir şey yok.</summary>
    Nothing,
    /// <summary>Eski güncelleme yoluna dönülür.</summary>
    LegacyFallback,
    /// <summary>Sunulacak bir güncelleme var.</summary>
    Offer,
}
