using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calmevel.Core.Config;

/// <summary>The pieces of a share link, filled in while the link is read.</summary>
internal sealed class Link
{
    public string Scheme = "";
    public string Userinfo = "";
    public string Host = "";
    public int? Port;
    public string Path = "";
    public Dictionary<string, string> Query = new();
    public string Fragment = "";
    /// <summary>
    /// An empty query value reads as absent, same as a missing key.
    /// </summary>
    public string? Q(string key) => Query.TryGetValue(key, out var v) ? Js.NonEmpty(v) : null;
}

/// <summary>Transport params every builder reads, shaped by the client.</summary>
internal sealed class TransportFields
{
    /// <summary>
    /// Defaults to raw when the link names no network.
    /// </summary>
    public string Network = "raw";
    public string? HeaderType;
    public string? Path;
    public string? Host;
    public string? Seed;
    public string? Authority;   // grpc :authority
    public string? ServiceName; // grpc serviceName
    public string? Mode;        // xhttp / httpupgrade
    public string? Extra;       // xhttp advanced extra (raw JSON)
    public string? Finalmask;   // hysteria-shared extra (raw JSON)
    public string? Headers;     // ws / httpupgrade / xhttp extra headers (raw JSON)
    public bool MultiMode;      // grpc multiMode
}

/// <summary>
/// One parsed node: what the UI lists (name, host, port, protocol, transport,
/// security), plus the complete Xray outbound object and the text it came from.
/// </summary>
public sealed class ParsedServer
{
    public string Name { get; set; } = "";
    public string ProtocolName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Transport { get; set; } = "";
    /// <summary>
    /// Parsed JSON outbounds copy streamSettings.security as-is, so other values can also appear.
    /// </summary>
    public string Security { get; set; } = "none"; // none | tls | reality | quic
    public string? Warning { get; set; }
    public JsonObject Outbound { get; set; } = new();
    public string Link { get; set; } = "";

    /// <summary>Display name for the protocol, looked up by id.</summary>
    public string ProtocolLabel =>
        ProtocolLabels.TryGetValue(ProtocolName ?? "", out var l) ? l : (ProtocolName ?? "");

    public static readonly Dictionary<string, string> ProtocolLabels = new()
    {
        ["vless"] = "VLESS", ["vmess"] = "VMess", ["trojan"] = "Trojan",
        ["shadowsocks"] = "Shadowsocks", ["hysteria2"] = "Hysteria2",
        ["wireguard"] = "WireGuard", ["socks"] = "SOCKS", ["http"] = "HTTP",
        ["custom"] = "Custom JSON",
    };
}

/// <summary>
/// The outcome of parsing one item: <see cref="Server"/> on success,
/// otherwise <see cref="Error"/>.
/// </summary>
public readonly record struct ParseResult(ParsedServer? Server, string? Error)
{
    /// <summary>
    /// Success is defined by Server alone; Failure always leaves it null, so Error is set whenever
    /// Ok is false.
    /// </summary>
    public bool Ok => Server != null;

    public static ParseResult Success(ParsedServer s) => new(s, null);
    public static ParseResult Failure(string message) => new(null, message);
}
