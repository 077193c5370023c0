/*
 * Reads the radio buttons straight from the app's XAML source and feeds their tags through the
 * mapping helpers. A label moved to another tag, or a helper changed to another order, fails here.
 * Settings radios go through UpdateSettingsLogic or a cast to ProxyMode. Quality radios go through
 * QualitySelection, whose round trip through AppSettings is also checked.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RemoteDesktop.App.Services;
using RemoteDesktop.Core.Net;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Settings;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Tests.App;

/// <summary>The radio groups of the settings window and the viewing-quality popup: the option a user
/// picks by its label is the one stored and sent.</summary>
public sealed class SettingsChoiceTests
{
    /// <summary>
    /// The XAML language namespace, needed to read x:Name attributes.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>Label → tag of each radio button in the group with this x:Name.</summary>
    private static Dictionary<string, int> Radios(string xamlFile, string group, [CallerFilePath] string here = "")
    {
        // CallerFilePath gives this source file's path at compile time, so
        // tests/RemoteDesktop.Tests/App plus ../../../ climbs to the folder holding tests and then
        // enters RemoteDesktop.App/src; the source tree must be on disk when the tests run.
        var path = Path.Combine(Path.GetDirectoryName(here)!, "../../../RemoteDesktop.App/src", xamlFile);
        // Single throws unless exactly one element has that x:Name. Only its direct RadioButton
        // children are read, and a duplicate label or a missing or non-numeric Tag throws.
        var panel = XDocument.Load(path).Descendants().Single(e => (string?)e.Attribute(X + "Name") == group);
        return panel.Elements().Where(e => e.Name.LocalName == "RadioButton")
            .ToDictionary(e => (string)e.Attribute("Content")!, e => int.Parse((string)e.Attribute("Tag")!));
    }

    [Fact]
    public void Update_mode_channel_and_proxy_radios_store_the_option_shown()
    {
        var mode = Radios("SettingsWindow.xaml", "UpdateModeGroup");
        Assert.Equal(UpdateApplyMode.Prompted, UpdateSettingsLogic.ModeFromIndex(mode["Kurmadan önce sor"]));
        Assert.Equal(UpdateApplyMode.Automatic, UpdateSettingsLogic.ModeFromIndex(mode["Otomatik kur"]));

        var channel = Radios("SettingsWindow.xaml", "UpdateChannelGroup");
        Assert.Equal(UpdateChannel.Stable, UpdateSettingsLogic.ChannelFromIndex(channel["Kararlı"]));
        Assert.Equal(UpdateChannel.Beta, UpdateSettingsLogic.ChannelFromIndex(channel["Önizleme"]));
        Assert.Equal(UpdateChannel.Off, UpdateSettingsLogic.ChannelFromIndex(channel["Kapalı"]));
        // Every stored channel shows as its own radio, so opening and saving keeps it.
        foreach (var c in UpdateSettingsLogic.Channels)
            Assert.Contains(UpdateSettingsLogic.ChannelIndex(c), channel.Values);

        // SettingsWindow casts the proxy tags to ProxyMode.
        var proxy = Radios("SettingsWindow.xaml", "ProxyModeGroup");
        Assert.Equal(ProxyMode.None, (ProxyMode)proxy["Sistem ayarını kullan"]);
        Assert.Equal(ProxyMode.Manual, (ProxyMode)proxy["Elle ayarla"]);
        Assert.Equal(ProxyMode.DirectOnly, (ProxyMode)proxy["Vekil kullanma (doğrudan)"]);
    }

    [Fact]
    public void Quality_radios_send_and_store_the_option_shown()
    {
        var preset = Radios("RemoteView.xaml", "QPreset");
        var fps = Radios("RemoteView.xaml", "QFps");
        var bandwidth = Radios("RemoteView.xaml", "QBandwidth");
        // Indices left out are 0 and the last flag is false, so each case varies one group.
        QualityPrefs Pick(int p = 0, int f = 0, int b = 0) => QualitySelection.ToPrefs(p, f, b, false);

        Assert.Equal(QualityPreset.Best, Pick(p: preset["Netlik öncelikli"]).Preset);
        Assert.Equal(QualityPreset.Balanced, Pick(p: preset["Dengeli"]).Preset);
        Assert.Equal(QualityPreset.Fast, Pick(p: preset["Akıcılık öncelikli"]).Preset);
        Assert.Equal(0, Pick(f: fps["Otomatik"]).TargetFps);
        Assert.Equal(30, Pick(f: fps["30 fps"]).TargetFps);
        Assert.Equal(60, Pick(f: fps["60 fps"]).TargetFps);
        Assert.Equal(0, Pick(b: bandwidth["Sınırsız"]).BandwidthKBps);
        foreach (var mbit in new[] { 1, 2, 5, 10 })
            Assert.Equal(QualitySelection.MbitToKBps(mbit), Pick(b: bandwidth[mbit + " Mbit"]).BandwidthKBps);

        // What is stored comes back as the same radios next time.
        var sent = QualitySelection.ToPrefs(preset["Akıcılık öncelikli"], fps["60 fps"], bandwidth["5 Mbit"], true);
        var stored = QualitySelection.Apply(new AppSettings(new byte[16], null), sent);
        Assert.Equal(sent, stored.Quality);
        // ToIndices must invert ToPrefs, giving back the three indices and the flag that were
        // chosen.
        Assert.Equal((preset["Akıcılık öncelikli"], fps["60 fps"], bandwidth["5 Mbit"], true),
            QualitySelection.ToIndices(stored.Quality));
    }
}
