using System.Text.RegularExpressions;

namespace Calmevel.Core.Tunnel;

/// <summary>
/// What the tunnel forwarded — one line per connection, read from Xray's access log.
///
/// Calmevel asks Xray for an access log and nothing else: it tells where each connection went
/// (a hostname for anything the browser resolves through the tunnel) and which route claimed it,
/// which is exactly what "where does this app's traffic go" should look like. It doesn't, and
/// shouldn't, record bytes, page URLs, or anything inside encrypted sessions.
/// </summary>
public sealed record AccessLogEntry(
    DateTime Time,
    /// <summary>"tcp" or "udp" — "http" for a plain-HTTP request the local proxy inspected.</summary>
    string Network,
    /// <summary>Hostname when there is one, otherwise the address that was asked for.</summary>
    string Host,
    /// <summary>The port, when the target named one.</summary>
    int? Port,
    /// <summary>Who made the connection, as Xray names them.</summary>
    string From,
    /// <summary>How the traffic arrived — the VPN adapter, or Calmevel's local proxy.</summary>
    string Inbound,
    /// <summary>Where it was sent — a server, "direct" or "block".</summary>
    string Outbound,
    bool Rejected)
{
    /// <summary>"host:port", or the host alone when there is no port to name.</summary>
    public string Destination => Port is { } p
        ? Host.Contains(':') ? $"[{Host}]:{p}" : $"{Host}:{p}"
        : Host;

    /// <summary>Plain words for how the traffic came to be the tunnel's problem.</summary>
    public string Source => Inbound switch
    {
        "tun-in" => "VPN adapter",
        "local-proxy" => "Local proxy",
        _ when Inbound.StartsWith("probe-") => "Calmevel check",
        _ => Inbound,
    };

    /// <summary>Calmevel's own connections (the server check, the tunnel self-check) — not an app.</summary>
    public bool IsInternal => Inbound.StartsWith("probe-", StringComparison.Ordinal);

    /// <summary>"server", "direct" or "block" — how the route arrived at its decision.</summary>
    public string RouteKind => Rejected ? "block"
        : Outbound switch
        {
            "direct" => "direct",
            "block" => "block",
            _ => "server",
        };

    /// <summary>
    /// The subscription server this went out over, read from an outbound tagged
    /// "server-&lt;id&gt;"; null for any other outbound.
    /// </summary>
    public string? ServerId => Outbound.StartsWith("server-", StringComparison.Ordinal)
        ? Outbound["server-".Length..]
        : null;
}

/// <summary>
/// Reads Xray's access-log lines into <see cref="AccessLogEntry"/>s.
///
/// Xray writes one line per connection, in this shape:
///
///     2026/07/14 09:12:05 from tcp:10.20.20.2:51344 accepted tcp:youtube.com:443 [tun-in -> proxy]
///
/// A plain-HTTP request the local proxy inspected comes out as the URL itself instead:
///
///     2026/07/14 09:12:07 from tcp:10.20.20.2:51345 accepted http://example.com/ [local-proxy >> direct]
///
/// Parsing is tolerant: a line in another shape becomes null (and is dropped) rather than an
/// error, so a future Xray release rewording its logs degrades to an empty list, not a
/// broken page.
/// </summary>
public static class AccessLog
{
    // accepted / rejected, an optional fractional second, then the route Xray matched.
    private static readonly Regex Line = new(
        @"^(?<t>\d{4}/\d\d/\d\d \d\d:\d\d:\d\d)(?:\.\d+)? from (?<from>\S+) (?<verdict>accepted|rejected) (?<target>\S+)(?: \[(?<in>\S+) (?:->|>>) (?<out>\S+)\])?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static AccessLogEntry? Parse(string line)
    {
        var m = Line.Match(line);
        if (!m.Success)
            return null;

        // Local time, like every other timestamp Calmevel writes — and the only time that lines up
        // with what a person did a moment ago.
        if (!DateTime.TryParseExact(m.Groups["t"].Value, "yyyy/MM/dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var time))
            return null;

        var (network, host, port) = ParseTarget(m.Groups["target"].Value);
        // Any verdict but "rejected" is "accepted", since the regex allows only those two.
        var rejected = m.Groups["verdict"].Value == "rejected";

        return new AccessLogEntry(
            Time: time,
            Network: network,
            Host: host,
            Port: port,
            From: StripNetwork(m.Groups["from"].Value),
            Inbound: m.Groups["in"].Success ? m.Groups["in"].Value : "",
            Outbound: m.Groups["out"].Success ? m.Groups["out"].Value : rejected ? "rejected" : "",
            Rejected: rejected);
    }

    /// <summary>
    /// A target that was a URL comes out of Xray as the whole URL; its host and port are
    /// taken from it. Everything else is an address, and splits as host:port.
    /// </summary>
    private static (string Network, string Host, int? Port) ParseTarget(string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Parse it rather than splitting on characters: a query string can hold a colon,
            // and the host is all this entry shows anyway.
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri))
                return ("http", target, null);
            return ("http", uri.Host.Trim('[', ']'), uri.Port);
        }

        var network = "";
        var rest = target;
        foreach (var prefix in new[] { "tcp:", "udp:" })
        {
            if (target.StartsWith(prefix, StringComparison.Ordinal))
            {
                network = prefix[..3];
                // Both prefixes are four characters, so one slice serves tcp and udp;
                // "tcp:example.com:443" leaves "example.com:443".
                rest = target[4..];
                break;
            }
        }

        // host:port, including the bracketed form of an IPv6 address.
        if (rest.StartsWith('['))
        {
            // Searching for "]:" rather than "]" needs a port after the bracket; "[::1]" with no
            // port falls through to the LastIndexOf split below.
            var close = rest.IndexOf("]:", StringComparison.Ordinal);
            if (close > 0)
                return (network, rest[1..close], int.TryParse(rest[(close + 2)..], out var p6) ? p6 : null);
        }

        // LastIndexOf so an unbracketed IPv6 address with a trailing port splits at the port;
        // "a:b:c" with a non-numeric tail keeps the whole text as host.
        var colon = rest.LastIndexOf(':');
        // colon > 0 keeps a leading colon from producing an empty host.
        if (colon > 0 && int.TryParse(rest[(colon + 1)..], out var p))
            return (network, rest[..colon], p);

        return (network, rest, null);
    }

    /// <summary>Drops the network prefix a connection's sender wears ("tcp:10.0.0.1:51344").</summary>
    private static string StripNetwork(string from)
    {
        // The same four-character prefixes as ParseTarget; a sender with no prefix comes back
        // unchanged.
        foreach (var prefix in new[] { "tcp:", "udp:" })
            if (from.StartsWith(prefix, StringComparison.Ordinal))
                return from[4..];
        return from;
    }
}
