namespace RemoteDesktop.Rtc;

/// <summary>
/// One STUN or TURN server from WebRTC configuration (`iceServers` shape used in browsers).
/// </summary>
public sealed record IceServerConfig(string Url, string? Username = null, string? Credential = null);

/// <summary>
/// WebRTC transport knobs shared by host and viewer. Use <see cref="LanOnly"/> until TURN is provisioned.
/// </summary>
public sealed record WebRtcOptions(IReadOnlyList<IceServerConfig> IceServers)
{
    /// <summary>No ICE servers: private LAN / same-subnet only.</summary>
    public static WebRtcOptions LanOnly { get; } = new([]);

    /// <summary>Parses simple <c>stun:host</c> or <c>stun:host:port</c> from each URL for optional probing.</summary>
    public IReadOnlyList<(string Host, int Port)> StunTargets()
    {
        var list = new List<(string Host, int Port)>();
        foreach (var s in IceServers)
        {
            var url = s.Url;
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
