namespace RemoteDesktop.App;

/// <summary>
/// Fit is the zero value, so an unset field means Fit.
/// </summary>
public enum RemoteViewScale
{
    Fit,
    Actual,
}
