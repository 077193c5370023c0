namespace RemoteDesktop.Windows.Capture;

/// <summary>
/// One monitor's rectangle on the virtual desktop, in physical pixels, and whether it is the primary
/// one.
/// </summary>
public readonly record struct MonitorInfo(int X, int Y, int Width, int Height, bool IsPrimary);
