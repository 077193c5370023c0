/*
 * Tabulates IsNewer: components compare as numbers (1.10 beats 1.9), a missing component equals
 * zero, build metadata after '+' is ignored, a release beats its own prerelease, prerelease
 * numbers compare numerically (beta.10 beats beta.2), and an unparseable string on either side
 * gives false.
 */
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Tests.Update;

public sealed class VersionComparerTests
{
    [Theory]
    [InlineData("1.2.4", "1.2.3+sha.x.y", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("2.0", "1.99.99", true)]
    [InlineData("1.2.3", "1.2.3+sha.x.y", false)]
    [InlineData("1.2.3+other", "1.2.3", false)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.2", "1.2.3", false)]
    [InlineData("1.3.0", "1.3.0-beta.2", true)]
    [InlineData("1.3.0-beta.10", "1.3.0-beta.2", true)]
    [InlineData("1.3.0-beta.2", "1.3.0", false)]
    [InlineData("garbage", "1.0.0", false)]
    [InlineData("1.0.0", "bilinmiyor", false)]
    public void IsNewer(string candidate, string current, bool expected)
        => Assert.Equal(expected, VersionComparer.IsNewer(candidate, current));
}
