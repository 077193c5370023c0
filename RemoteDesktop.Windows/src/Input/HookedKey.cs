namespace RemoteDesktop.Windows.Input;

/// <summary>
/// Düşük seviyeli klavye kancasından gelen tek bir tuş basma ya da bırakma olayı.
/// </summary>
public readonly record struct HookedKey(int VirtualKey, uint ScanCode, bool Extended, bool IsPressed);
