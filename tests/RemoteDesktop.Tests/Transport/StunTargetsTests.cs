/*
 * Checks that StunTargets.Parse turns server URLs into host and port pairs. It uses 3478 when no
 * port is given, keeps an explicit numeric port and drops query text. A port of 0 or a non-numeric
 * port stays part of the host. Entries with no scheme, no host, or blank or null text are skipped.
 */
using RemoteDesktop.Core.Transport.Udp;

namespace RemoteDesktop.Tests.Transport;

public sealed class StunTargetsTests
{
    [Fact]
    public void Parse_keeps_the_rules_of_WebRtcOptions()
    {
        var targets = StunTargets.Parse([
            "stun:stun.example.org", "stun:10.0.0.1:19302", "turn:relay.example.org:3479?transport=udp",
            "stun:host:0", "stun:host:abc", "stun:", "stun:?x=1", "no-scheme", null, "  "]);

        Assert.Equal([("stun.example.org", 3478), ("10.0.0.1", 19302), ("relay.example.org", 3479),
            ("host:0", 3478), ("host:abc", 3478)], targets);
    }
}
