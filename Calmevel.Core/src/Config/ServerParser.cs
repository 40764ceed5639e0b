/*
 * Turns pasted text into ParsedServer entries: Xray JSON outbounds, WireGuard configs, or share
 * links. ParseServer handles one item and ParseServers a batch. Both send JSON to ParseXrayJson,
 * except that text with an [Interface] or [Peer] header line goes to the WireGuard parser.
 * ParseXrayJson reads each outbound's host and port through EndpointOf. For link text,
 * ParseServers works line by line, pulls links out of surrounding prose with LinkInText, and
 * decodes a single base64 line first. Parse problems are returned as message strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

public static class ServerParser
{
    /// <summary>
    /// Outbounds whose protocol is one of these are dropped in ParseXrayJson, so they never become
    /// servers.
    /// </summary>
    static readonly HashSet<string> NotProxies = new() { "freedom", "blackhole", "dns", "loopback", "dokodemo-door" };

    // ------------------------------------------------------------ endpoint

    /// <summary>
    /// Where an outbound dials — vless/vmess/trojan/ss/socks/http all use
    /// <c>settings.vnext[0]</c> or <c>settings.servers[0]</c>; vless/trojan
    /// may also carry a flat <c>address</c>/<c>port</c> pair; wireguard uses
    /// <c>settings.peers[0].endpoint</c>.
    /// </summary>
    static (string Host, int Port) EndpointOf(JsonObject outbound)
    {
        // A missing settings object becomes an empty one, so the lookups below yield null instead
        // of throwing.
        var settings = outbound["settings"] as JsonObject ?? new JsonObject();

        // The first vnext entry is tried, then the first servers entry, then settings itself for a
        // flat address/port. An empty array gives null and falls through to the next option.
        JsonObject endpoint = (settings["vnext"] as JsonArray)?.FirstOrDefault() as JsonObject
              ?? (settings["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
              ?? settings;

        // Only a string address counts; otherwise the WireGuard peer endpoint is tried.
        if (endpoint["address"] is JsonValue av && av.TryGetValue<string>(out var address))
        {
            double? port = null;
            if (endpoint["port"] is JsonValue pv)
            {
                // The port may be a JSON number or a numeric string such as "443".
                if (pv.TryGetValue<double>(out var d)) port = d;
                else if (pv.TryGetValue<string>(out var ps)) port = Js.Number(ps);
            }
            // A missing port, or one with a fraction such as 443.5, gives 0.
            return (address, port is { } value && value == Math.Floor(value) ? (int)value : 0);
        }

        var peer = (settings["peers"] as JsonArray)?.FirstOrDefault() as JsonObject;
        // Matches "[2001:db8::1]:51820" into group 1 or "host:51820" into group 2. An unbracketed
        // IPv6 address does not match, and the method falls to ("", 0).
        string[] endpt = Js.Exec(peer?["endpoint"]?.GetValue<string>() ?? "", "^(?:\\[([^\\]]+)\\]|([^:]+)):(\\d+)$");
        if (endpt != null)
        {
            string host = endpt[1] ?? endpt[2];
            // TryParse rejects digit strings too long for int, such as "99999999999", which also
            // end as ("", 0).
            if (host != null && int.TryParse(endpt[3], out int p))
                return (host, p);
        }

        return ("", 0);
    }

    // ------------------------------------------------------------ JSON

    static List<ParsedServer> ParseXrayJson(string text)
    {
        JsonNode doc;
        // Any parse exception is replaced by one uniform message.
        try { doc = Js.ParseJson(text); }
        catch { throw new ParseError("The JSON is not valid"); }

        // Accepts an array of outbounds, a full config with an outbounds array, or one outbound
        // object. A bare JSON value is wrapped here, then dropped by OfType, which leads to the
        // "no proxy" error.
        IEnumerable<JsonNode> items = doc switch
        {
            JsonArray   a => a,
            JsonObject o when o["outbounds"] is JsonArray ob => ob,
            _ => new[] { (JsonNode)doc },
        };

        // Items without a string protocol are skipped silently.
        var outbounds = items.OfType<JsonObject>()
            .Where(c => c["protocol"] is JsonValue pv && pv.TryGetValue<string>(out var prot) && !NotProxies.Contains(prot))
            .ToList();

        if (outbounds.Count == 0)
            throw new ParseError("No proxy outbound found in the JSON");

        return outbounds.Select(raw =>
        {
            // The tag is read and removed from the stored outbound, but raw is what gets
            // serialized for Link when there are several outbounds.
            var outbound = Js.CloneObject(raw);
            string? tag  = outbound["tag"]?.GetValue<string>();
            outbound.Remove("tag");

            var (address, port) = EndpointOf(outbound);
            var stream  = outbound["streamSettings"] as JsonObject ?? new JsonObject();
            string? network = stream["network"]?.GetValue<string>();

            // Name falls back from tag to address to protocol. A raw or tcp network shows the
            // protocol as Transport. A single outbound keeps the whole pasted text as Link;
            // several each get their own pretty JSON.
            return new ParsedServer
            {
                ProtocolName = "custom",
                Name         = Js.NonEmpty(tag) ?? Js.NonEmpty(address) ?? (string)outbound["protocol"]!,
                Host         = address,
                Port         = port,
                Transport    = Js.NonEmpty(network) is { } n && n != "raw" && n != "tcp" ? n : (string)outbound["protocol"]!,
                Security     = stream["security"]?.GetValue<string>() ?? "none",
                Outbound     = outbound,
                Link         = outbounds.Count == 1 ? text : Js.JsonString(raw, pretty: true),
            };
        }).ToList();
    }

    // ------------------------------------------------------------ dispatch

    static bool HasWireGuardSection(string text, bool peer = true) =>
        Js.Test(text, peer ? "^\\[(Interface|Peer)\\]" : "^\\[Interface\\]",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>Parses one node: a JSON outbound, a WireGuard config or a share link.</summary>
    public static ParseResult ParseServer(string input)
    {
        string t = input.Trim();
        if (t.Length == 0) return ParseResult.Failure("Empty");
        try
        {
            // WireGuard is checked before JSON because a config starting with [Interface] also
            // starts with '['.
            if (t.StartsWith('{') || t.StartsWith('['))
            {
                if (HasWireGuardSection(t)) return ParseResult.Success(ShareLinks.ParseWireGuardConf(t));
                // Only the first proxy outbound is returned.
                return ParseResult.Success(ParseXrayJson(t)[0]);
            }
            // Text not starting with a bracket needs an [Interface] line; [Peer] alone does not
            // qualify here.
            if (HasWireGuardSection(t, peer: false)) return ParseResult.Success(ShareLinks.ParseWireGuardConf(t));
        }
        catch (Exception e) { return ParseResult.Failure(e.Message); }
        // Everything else is treated as a share link, outside the try.
        return ShareLinks.ParseShareLink(t);
    }

    /// <summary>Parses a batch: a JSON document, a WireGuard config, or share links line by line (also base64 of them).</summary>
    public static (List<ParsedServer> Servers, List<string> Errors) ParseServers(string input)
    {
        string t = input.Trim();
        var servers = new List<ParsedServer>();
        var errors  = new List<string>();
        if (t.Length == 0) return (servers, errors);

        // A JSON document yields either all its servers or one error, never a mix.
        if ((t.StartsWith('{') || t.StartsWith('[')) && !HasWireGuardSection(t))
        {
            try { servers.AddRange(ParseXrayJson(t)); return (servers, errors); }
            catch (Exception e) { errors.Add(e.Message); return (servers, errors); }
        }

        if (HasWireGuardSection(t))
        {
            var one = ParseServer(t);
            if (one.Ok) servers.Add(one.Server!); else errors.Add(one.Error!);
            return (servers, errors);
        }

        void Take(ParseResult r)
        {
            if (r.Ok) servers.Add(r.Server!);
            else errors.Add(r.Error!);
        }

        var unread = new List<string>();
        foreach (string line in SplitLines(t))
        {
            // Two or more links on a line, as in a pasted message, are each parsed on their own.
            List<string> inLine = LinksIn(line);
            if (inLine.Count >= 2)
            {
                foreach (string l in inLine) Take(ShareLinks.ParseShareLink(l));
                continue;
            }

            // The whole line is tried first, so links that LinkInText would cut short still parse.
            // The single extracted match is tried only when that fails.
            var asLine = ShareLinks.ParseShareLink(line);
            if (asLine.Ok) servers.Add(asLine.Server!);
            else if (inLine.Count == 1) Take(ShareLinks.ParseShareLink(inLine[0]));
            else unread.Add(line);
        }

        // Lines without links stay silent unless nothing parsed at all; then the first one's error
        // is reported, so all-garbage input still gives one error.
        if (servers.Count == 0 && errors.Count == 0 && unread.Count > 0)
            errors.Add(ShareLinks.ParseShareLink(unread[0]).Error ?? "Not a link");

        return (servers, errors);
    }

    static readonly Regex LinkInText = new(
        @"(?<![A-Za-z0-9+.\-])(?:vless|vmess|trojan|ss|ssr|hysteria2|hysteria|hy2|tuic|" +
        @"socks5h|socks5|socks|wireguard|wg|ssh)://[^\s<>""'`|]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Trailing prose punctuation, such as a closing ")." after a link, is trimmed off.
    /// </summary>
    static List<string> LinksIn(string line) =>
        LinkInText.Matches(line).Select(m => m.Value.TrimEnd(',', ';', ')', ']', '}', '>', '.', '!', '*'))
                  .Where(l => l.Length > 0).ToList();

    static List<string> SplitLines(string text)
    {
        var split = (string t) => Js.Lines(t).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var lines = split(text);
        // Only a single line with no "://" is tried as base64, and the decoded text is used only
        // if it contains a link.
        if (lines.Count == 1 && !lines[0].Contains("://"))
        {
            string? decoded = Encoding64.DecodeBase64Text(lines[0]);
            if (decoded != null && decoded.Contains("://")) return split(decoded);
        }
        return lines;
    }
}
