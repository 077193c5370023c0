/*
 * Checks PrivacyOverlayText.Build: the peer name loses punctuation and newlines, is cut and then
 * trimmed, falls back to a fixed text when nothing is left, and is followed by a blank line and
 * the fixed Line2 warning.
 */
using RemoteDesktop.Windows.Privacy;

namespace RemoteDesktop.Tests.Windows;

public sealed class PrivacyOverlayTextTests
{
    [Fact]
    public void Peer_name_is_cleaned_cut_and_followed_by_the_warning()
    {
        // '-', '!' and the newline are dropped from "Ali-01!\nx", which leaves "Ali01x"; spaces
        // survive this step, since the later case trims them.
        var text = PrivacyOverlayText.Build("Ali-01!\nx");
        Assert.StartsWith(string.Format(PrivacyOverlayText.Line1Format, "Ali01x"), text);
        Assert.EndsWith(Environment.NewLine + Environment.NewLine + PrivacyOverlayText.Line2, text);

        // A name made only of symbols and a null name both end up with the same fallback.
        Assert.Contains("Bağlanan: bilinmeyen.", PrivacyOverlayText.Build("!?-"));
        Assert.Contains("Bağlanan: bilinmeyen.", PrivacyOverlayText.Build(null));
        // The cut to 24 characters comes before the trim.
        Assert.Contains("Bağlanan: " + new string('a', 22) + ".", PrivacyOverlayText.Build("  " + new string('a', 30)));
    }
}
