using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RemoteDesktop.App;

/// <summary>
/// Simge gliflerini uygulama kaynaklarındaki path geometrileriyle çizer.
/// Tanınmayan/boş glif Geometry.Empty döndürür.
/// </summary>
public sealed class GlyphToGeometryConverter : IValueConverter
{
    /// <summary>
    /// Keys are code points, and two glyphs can share one geometry. For example, E711 and E8BB both
    /// draw GeoClose.
    /// </summary>
    private static readonly Dictionary<int, string> Map = new()
    {
        [0xE711] = "GeoClose", [0xE8BB] = "GeoClose",
        [0xE740] = "GeoFullScreen",
        [0xE9A6] = "GeoScale",
        [0xE700] = "GeoMenu",
        [0xE713] = "GeoSettings",
        [0xE8C8] = "GeoCopy",
        [0xE72C] = "GeoRefresh",
        [0xE7B3] = "GeoEye",
        [0xEA18] = "GeoShield",
        [0xE767] = "GeoVolume", [0xE74F] = "GeoMute",
        [0xED1A] = "GeoEyeOff",
        [0xE720] = "GeoMic", [0xE1D6] = "GeoMicOff",
        [0xE9D9] = "GeoDiag", [0xE9E9] = "GeoSliders",
        [0xE7F4] = "GeoMonitor", [0xE7F5] = "GeoMonitorOff",
        [0xE7E8] = "GeoPower",
        [0xE8BD] = "GeoChat",
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only the first character is looked up and the rest is ignored. A non-string value, a
        // missing application or a missing resource all give Geometry.Empty.
        if (value is string s && s.Length > 0 && Map.TryGetValue(s[0], out string? key) &&
            Application.Current?.TryFindResource(key) is Geometry geo)
        {
            return geo;
        }
        return Geometry.Empty;
    }

    /// <summary>
    /// This converter only works one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
