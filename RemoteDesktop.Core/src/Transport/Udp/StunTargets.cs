namespace RemoteDesktop.Core.Transport.Udp;

/// <summary>
/// STUN servers from configuration URLs ("IceServers:*:Url"), with the same rules as
/// <c>RemoteDesktop.Rtc.WebRtcOptions.StunTargets()</c>.
/// </summary>
public static class StunTargets
{
    /// <summary>Parses simple <c>stun:host</c> or <c>stun:host:port</c> from each URL; null and blank ones are skipped.</summary>
    public static IReadOnlyList<(string Host, int Port)> Parse(IEnumerable<string?> urls)
    {
        var list = new List<(string Host, int Port)>();
        foreach (var url in urls)
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            // The scheme is everything before the first colon, so "turn:" entries are parsed the
            // same way as "stun:" ones.
            var idx = url.IndexOf(':');
            if (idx < 0) continue;
            var rest = url[(idx + 1)..];
            // A query such as "?transport=udp" is dropped before the port is looked for.
            var q = rest.IndexOf('?');
            if (q >= 0) rest = rest[..q];
            var lastColon = rest.LastIndexOf(':');
            string host;
            // 3478 is the default STUN/TURN port, used when no valid port follows the host.
            int port = 3478;
            // Only a trailing number from 1 to 65535 counts as a port; "stun:host:0" or
            // "stun:host:abc" keeps the whole rest as the host.
            if (lastColon > 0 && int.TryParse(rest[(lastColon + 1)..], out var p) && p is > 0 and <= 65535)
            {
                host = rest[..lastColon];
                port = p;
            }
            else
            {
                host = rest;
            }

            // Entries such as "stun:" with nothing after the colon give an empty host and are left
            // out.
            if (host.Length > 0) list.Add((host, port));
        }

        return list;
    }
}
