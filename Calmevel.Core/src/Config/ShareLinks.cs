using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

/// <summary>
/// Share links (vless, vmess, trojan, ss, hysteria2, socks, http, wireguard) and WireGuard
/// configs, read into a <see cref="ParsedServer"/> whose Outbound is a complete Xray outbound.
/// </summary>
public static class ShareLinks
{
    /// <summary>Schemes that name a protocol Xray has no client for.</summary>
    static readonly Dictionary<string, string> Unsupported = new()
    {
        ["ssr"] = "ShadowsocksR", ["tuic"] = "TUIC", ["ssh"] = "SSH", ["hysteria"] = "Hysteria 1",
    };

    static readonly HashSet<string> Networks = ["raw", "ws", "grpc", "xhttp", "httpupgrade", "kcp"];

    /// <summary>The Shadowsocks methods Xray has.</summary>
    static readonly HashSet<string> ShadowsocksMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305", "aes-256-gcm", "aes-128-gcm",
        "chacha20-poly1305", "chacha20-ietf-poly1305", "xchacha20-poly1305", "xchacha20-ietf-poly1305", "none", "plain",
    };

    /// <summary>One share link; a failure carries a plain reason and never throws.</summary>
    public static ParseResult ParseShareLink(string text)
    {
        string t = text.Trim();
        var scheme = Js.Exec(t, "^([a-z][a-z0-9+.-]*)://", RegexOptions.IgnoreCase)?[1]?.ToLowerInvariant();
        if (scheme is null) return ParseResult.Failure("Not a link");
        if (Unsupported.TryGetValue(scheme, out var name))
            return ParseResult.Failure($"{name} links can’t be used: Xray doesn’t support {name}.");
        try
        {
            ParsedServer server = scheme switch
            {
                "vless" => Vless(Read(t)),
                "vmess" => Vmess(t),
                "trojan" => Trojan(Read(t)),
                "ss" => Shadowsocks(t),
                "hysteria2" or "hy2" => Hysteria2(Read(t)),
                "socks" or "socks5" or "socks5h" => Plain("socks", Read(t)),
                "http" or "https" => Plain("http", Read(t)),
                "wireguard" or "wg" => WireGuard(Read(t)),
                _ => throw new ParseError($"{scheme}:// links aren’t supported."),
            };
            server.Link = t;
            return ParseResult.Success(server);
        }
        catch (Exception e) { return ParseResult.Failure(e.Message); }
    }

    // ------------------------------------------------------------ the link itself

    /// <summary>scheme://userinfo@host:port/path?query#fragment, percent-decoded.</summary>
    static Link Read(string text)
    {
        var link = new Link { Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
        string rest = text[(text.IndexOf("://", StringComparison.Ordinal) + 3)..];
        link.Scheme = text[..(text.Length - rest.Length - 3)].ToLowerInvariant();

        int hash = rest.IndexOf('#');
        if (hash >= 0) { link.Fragment = Encoding64.SafeDecode(rest[(hash + 1)..]).Trim(); rest = rest[..hash]; }
        int q = rest.IndexOf('?');
        if (q >= 0)
        {
            foreach (var pair in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int e = pair.IndexOf('=');
                link.Query[e < 0 ? pair : pair[..e]] = e < 0 ? "" : Encoding64.DecodeQueryValue(pair[(e + 1)..]);
            }
            rest = rest[..q];
        }
        int slash = rest.IndexOf('/');
        if (slash >= 0) { link.Path = rest[slash..]; rest = rest[..slash]; }

        int at = rest.LastIndexOf('@');
        if (at >= 0) { link.Userinfo = rest[..at]; rest = rest[(at + 1)..]; }
        (link.Host, link.Port) = HostPort(rest);
        return link;
    }

    /// <summary>"host:port" or "[v6]:port"; a missing host or a bad port is an error.</summary>
    static (string Host, int? Port) HostPort(string text)
    {
        var m = Js.Exec(text, @"^(?:\[([^\]]+)\]|([^:\[\]]*))(?::(.*))?$");
        string host = m?[1] ?? m?[2] ?? "";
        if (host.Length == 0) throw new ParseError("The link has no server address.");
        if (m![3] is not { } port) return (host, null);
        if (!int.TryParse(port, out int p) || p is < 1 or > 65535) throw new ParseError($"“{port}” isn’t a valid port.");
        return (host, p);
    }

    static int PortOf(Link link) => link.Port ?? throw new ParseError("The link has no port.");

    static string UserOf(Link link, string what) =>
        Js.NonEmpty(Encoding64.SafeDecode(link.Userinfo)) ?? throw new ParseError($"The link has no {what}.");

    // ------------------------------------------------------------ protocols

    static ParsedServer Vless(Link link)
    {
        var user = new JsonObject { ["id"] = UserOf(link, "user id"), ["encryption"] = link.Q("encryption") ?? "none" };
        if (link.Q("flow") is { } flow) user["flow"] = flow;
        return Server("vless", link, Vnext(link, user), Stream(link, "none"));
    }

    static ParsedServer Trojan(Link link)
    {
        var server = new JsonObject { ["address"] = link.Host, ["port"] = PortOf(link), ["password"] = UserOf(link, "password") };
        return Server("trojan", link, new JsonObject { ["servers"] = new JsonArray(server) }, Stream(link, "tls"));
    }

    static ParsedServer Vmess(string text)
    {
        string body = text[(text.IndexOf("://", StringComparison.Ordinal) + 3)..];
        int hash = body.IndexOf('#');
        // The uuid@host:port?… form reads like vless; the older form is base64 JSON.
        if ((hash < 0 ? body : body[..hash]).Contains('@'))
        {
            var link = Read(text);
            var user = new JsonObject { ["id"] = UserOf(link, "user id"), ["security"] = link.Q("encryption") ?? "auto" };
            return Server("vmess", link, Vnext(link, user), Stream(link, "none"));
        }

        var json = Encoding64.DecodeBase64Text(hash < 0 ? body : body[..hash]);
        if (json is null || Js.ParseJsonOrNull(json) is not JsonObject o)
            throw new ParseError("This VMess link isn’t valid base64 JSON.");
        string Field(string key) => o[key] is JsonValue v ? v.ToString().Trim() : "";

        var fields = new Link
        {
            Scheme = "vmess",
            Userinfo = Field("id"),
            Fragment = Field("ps"),
            Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["type"] = Field("net"), ["headerType"] = Field("type"), ["host"] = Field("host"),
                ["path"] = Field("path"), ["security"] = Field("tls"), ["sni"] = Field("sni"),
                ["alpn"] = Field("alpn"), ["fp"] = Field("fp"), ["allowInsecure"] = Field("allowInsecure"),
                ["pcs"] = Field("pcs"),
            },
        };
        fields.Host = Js.NonEmpty(Field("add")) ?? throw new ParseError("The link has no server address.");
        var port = Js.Number(Field("port"));
        if (port is not ({ } n and >= 1 and <= 65535) || n != Math.Floor(n))
            throw new ParseError($"“{Field("port")}” isn’t a valid port.");
        fields.Port = (int)n;
        // The JSON form keeps gRPC's service name in path.
        if (fields.Q("type") == "grpc") fields.Query["serviceName"] = fields.Query["path"];
        var vmessUser = new JsonObject { ["id"] = UserOf(fields, "user id"), ["security"] = Js.NonEmpty(Field("scy")) ?? "auto" };
        return Server("vmess", fields, Vnext(fields, vmessUser), Stream(fields, "none"));
    }

    static ParsedServer Shadowsocks(string text)
    {
        int hash = text.IndexOf('#');
        string body = (hash < 0 ? text : text[..hash])[(text.IndexOf("://", StringComparison.Ordinal) + 3)..];
        // The older form has the whole method:password@host:port in base64; read it as the plain form.
        if (!body.Contains('@'))
            text = "ss://" + (Encoding64.DecodeBase64Text(body.Split('?')[0].TrimEnd('/'))
                ?? throw new ParseError("This Shadowsocks link isn’t valid base64.")) + (hash < 0 ? "" : text[hash..]);
        var link = Read(text);
        // SIP002 writes the user part in base64, or plain (percent-encoded) for the 2022 methods.
        string user = Encoding64.SafeDecode(link.Userinfo);
        var (method, password) = MethodPassword(user.Contains(':') ? user
            : Encoding64.DecodeBase64Text(user) ?? throw new ParseError("This Shadowsocks link isn’t valid base64."));
        if (link.Q("plugin") is { } plugin)
            throw new ParseError($"The Shadowsocks plugin “{plugin.Split(';')[0]}” isn’t supported by Xray.");
        if (!ShadowsocksMethods.Contains(method))
            throw new ParseError($"The Shadowsocks method “{method}” isn’t supported by Xray.");

        var server = new JsonObject { ["address"] = link.Host, ["port"] = PortOf(link), ["method"] = method, ["password"] = password };
        return Server("shadowsocks", link, new JsonObject { ["servers"] = new JsonArray(server) }, new JsonObject());
    }

    static (string Method, string Password) MethodPassword(string text)
    {
        int colon = text.IndexOf(':');
        if (colon <= 0 || colon == text.Length - 1) throw new ParseError("The link has no method and password.");
        return (text[..colon], text[(colon + 1)..]);
    }

    static ParsedServer Hysteria2(Link link)
    {
        link.Port ??= 443;
        var settings = new JsonObject { ["version"] = 2, ["address"] = link.Host, ["port"] = PortOf(link) };
        // Xray keeps the password and the QUIC side in the transport.
        link.Query["type"] = "hysteria";
        link.Query["security"] = "tls";
        link.Query.TryAdd("alpn", "h3");
        if (link.Q("insecure") is { } insecure) link.Query["allowInsecure"] = insecure;
        if (link.Q("pinSHA256") is { } pin) link.Query["pcs"] = pin;
        var stream = Stream(link, "tls");
        stream["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = UserOf(link, "password") };
        if (link.Q("obfs") is { } obfs)
        {
            if (obfs != "salamander") throw new ParseError($"The obfuscation “{obfs}” isn’t supported by Xray.");
            var mask = new JsonObject { ["type"] = "salamander", ["settings"] = new JsonObject { ["password"] = link.Q("obfs-password") ?? "" } };
            stream["finalmask"] = new JsonObject { ["udp"] = new JsonArray(mask) };
        }
        return Server("hysteria2", link, settings, stream);
    }

    /// <summary>socks and http: an address, and a user when the link names one (plain or base64).</summary>
    static ParsedServer Plain(string protocol, Link link)
    {
        if (link.Path.Trim('/').Length > 0)
            throw new ParseError("This is a web address, not a proxy server. For a subscription, open it and paste the text it shows.");
        var server = new JsonObject { ["address"] = link.Host, ["port"] = PortOf(link) };
        if (link.Userinfo.Length > 0)
        {
            var credentials = Encoding64.SafeDecode(link.Userinfo);
            if (!credentials.Contains(':') && Encoding64.DecodeBase64Text(link.Userinfo) is { } d && d.Contains(':')) credentials = d;
            int colon = credentials.IndexOf(':');
            server["users"] = new JsonArray(new JsonObject
            {
                ["user"] = colon < 0 ? credentials : credentials[..colon],
                ["pass"] = colon < 0 ? "" : credentials[(colon + 1)..],
            });
        }
        var stream = link.Scheme == "https" ? Stream(link, "tls") : new JsonObject();
        return Server(protocol, link, new JsonObject { ["servers"] = new JsonArray(server) }, stream);
    }

    static ParsedServer WireGuard(Link link)
    {
        string Key(params string[] names) => names.Select(link.Q).FirstOrDefault(v => v is not null) ?? "";
        return WireGuardServer(UserOf(link, "private key"), Key("publickey", "public_key", "pk"), Key("presharedkey", "psk"),
            $"{(link.Host.Contains(':') ? $"[{link.Host}]" : link.Host)}:{PortOf(link)}",
            Key("address", "ip", "local_address"), Key("mtu"), Key("reserved"), link.Fragment);
    }

    /// <summary>A WireGuard config: [Interface] and [Peer] sections of Key = value lines.</summary>
    public static ParsedServer ParseWireGuardConf(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        foreach (var raw in Js.Lines(text))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (Js.Exec(line, @"^\[(\w+)\]$") is { } head)
            {
                // Only the first peer is used.
                current = sections.TryAdd(head[1]!, new(StringComparer.OrdinalIgnoreCase)) ? sections[head[1]!] : null;
                continue;
            }
            int eq = line.IndexOf('=');
            if (current is not null && eq > 0) current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        string Get(string section, string key) =>
            sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : "";

        string endpoint = Get("Peer", "Endpoint");
        if (endpoint.Length == 0) throw new ParseError("The WireGuard config has no peer endpoint.");
        var server = WireGuardServer(Get("Interface", "PrivateKey"), Get("Peer", "PublicKey"), Get("Peer", "PresharedKey"),
            endpoint, Get("Interface", "Address"), Get("Interface", "MTU"), "", "");
        server.Link = text.Trim();
        return server;
    }

    static ParsedServer WireGuardServer(string privateKey, string publicKey, string preshared, string endpoint,
        string addresses, string mtu, string reserved, string name)
    {
        if (privateKey.Length == 0) throw new ParseError("The WireGuard config has no private key.");
        if (publicKey.Length == 0) throw new ParseError("The WireGuard config has no peer public key.");
        var (host, port) = HostPort(endpoint);
        var peer = new JsonObject { ["publicKey"] = publicKey, ["endpoint"] = endpoint };
        if (preshared.Length > 0) peer["preSharedKey"] = preshared;
        var settings = new JsonObject
        {
            ["secretKey"] = privateKey,
            ["peers"] = new JsonArray(peer),
        };
        // Without one, Xray's default address applies.
        if (Split(addresses) is { Count: > 0 } address) settings["address"] = Js.ToArray(address);
        if (Js.Number(mtu) is { } m) settings["mtu"] = (int)m;
        if (Split(reserved) is { Count: 3 } r && r.All(b => byte.TryParse(b, out _)))
            settings["reserved"] = new JsonArray(r.Select(b => (JsonNode?)int.Parse(b)).ToArray());
        var link = new Link { Host = host, Port = port ?? throw new ParseError("The WireGuard endpoint has no port."), Fragment = name };
        return Server("wireguard", link, settings, new JsonObject());
    }

    static List<string> Split(string text) => [.. text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)];

    // ------------------------------------------------------------ outbound

    static JsonObject Vnext(Link link, JsonObject user) => new()
    {
        ["vnext"] = new JsonArray(new JsonObject { ["address"] = link.Host, ["port"] = PortOf(link), ["users"] = new JsonArray(user) }),
    };

    static ParsedServer Server(string protocol, Link link, JsonObject settings, JsonObject stream)
    {
        var outbound = new JsonObject { ["protocol"] = protocol == "hysteria2" ? "hysteria" : protocol, ["settings"] = settings };
        if (stream.Count > 0) outbound["streamSettings"] = stream;
        string network = stream["network"]?.GetValue<string>() ?? "raw";
        string security = stream["security"]?.GetValue<string>() ?? "none";
        return new ParsedServer
        {
            Name = Js.NonEmpty(link.Fragment) ?? link.Host,
            ProtocolName = protocol,
            Host = link.Host,
            Port = link.Port ?? 0,
            Transport = network == "raw" ? protocol : network,
            Security = security,
            Warning = stream["tlsSettings"] is not null && link.Q("allowInsecure") is "1" or "true"
                ? "The link asks to skip the server’s certificate check, which Xray no longer does: a server without a valid certificate won’t connect."
                : null,
            Outbound = outbound,
        };
    }

    /// <summary>The link's transport keys.</summary>
    static TransportFields Transport(Link link)
    {
        var network = (link.Q("type") ?? link.Q("network") ?? "raw").ToLowerInvariant() switch
        {
            "tcp" => "raw", "splithttp" => "xhttp", "mkcp" => "kcp", var n => n,
        };
        if (!Networks.Contains(network) && !(network == "hysteria" && link.Scheme is "hysteria2" or "hy2"))
            throw new ParseError($"The “{network}” transport isn’t supported by current Xray.");
        return new TransportFields
        {
            Network = network,
            HeaderType = link.Q("headerType"),
            Path = link.Q("path"),
            Host = link.Q("host"),
            Seed = link.Q("seed"),
            Authority = link.Q("authority"),
            ServiceName = link.Q("serviceName"),
            Mode = link.Q("mode"),
            Extra = link.Q("extra"),
            Finalmask = link.Q("fm"),
            Headers = link.Q("headers"),
            MultiMode = link.Q("mode") == "multi" || link.Q("multiMode") is "true" or "1",
        };
    }

    static JsonObject Stream(Link link, string defaultSecurity)
    {
        var t = Transport(link);
        // raw is Xray's default network, and none its default security: both are left out.
        var stream = t.Network == "raw" ? new JsonObject() : new JsonObject { ["network"] = t.Network };
        JsonObject PathHost()
        {
            var o = new JsonObject();
            if (t.Path is { } path) o["path"] = path;
            if (t.Host is { } host) o["host"] = host;
            if (t.Headers is { } headers) o["headers"] = Json(headers, "headers");
            return o;
        }
        switch (t.Network)
        {
            case "raw" when t.HeaderType == "http":
                var request = new JsonObject { ["path"] = Js.ToArray(Split(t.Path ?? "/")) };
                if (t.Host is { } h) request["headers"] = new JsonObject { ["Host"] = Js.ToArray(Split(h)) };
                stream["rawSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = "http", ["request"] = request } };
                break;
            case "ws": stream["wsSettings"] = PathHost(); break;
            case "httpupgrade": stream["httpupgradeSettings"] = PathHost(); break;
            case "xhttp":
                var x = PathHost();
                if (t.Mode is { } mode) x["mode"] = mode;
                if (t.Extra is { } extra) x["extra"] = Json(extra, "extra");
                stream["xhttpSettings"] = x;
                break;
            case "grpc":
                var g = new JsonObject { ["serviceName"] = t.ServiceName ?? "", ["multiMode"] = t.MultiMode };
                if (t.Authority is { } authority) g["authority"] = authority;
                stream["grpcSettings"] = g;
                break;
            case "kcp":
                var k = new JsonObject { ["header"] = new JsonObject { ["type"] = t.HeaderType ?? "none" } };
                if (t.Seed is { } seed) k["seed"] = seed;
                stream["kcpSettings"] = k;
                break;
        }
        if (t.Finalmask is { } fm) stream["finalmask"] = Json(fm, "fm");

        string security = (link.Q("security") ?? defaultSecurity).ToLowerInvariant();
        if (security == "tls")
        {
            var tls = new JsonObject();
            if ((link.Q("sni") ?? link.Q("peer")) is { } sni) tls["serverName"] = sni;
            if (link.Q("fp") is { } fp) tls["fingerprint"] = fp;
            if (link.Q("alpn") is { } alpn) tls["alpn"] = Js.ToArray(Split(alpn));
            if (link.Q("vcn") is { } vcn) tls["verifyPeerCertByName"] = vcn;
            if (link.Q("pcs") is { } pcs) tls["pinnedPeerCertSha256"] = pcs.Replace(":", "");
            stream["tlsSettings"] = tls;
        }
        else if (security == "reality")
        {
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = link.Q("sni") ?? "",
                ["fingerprint"] = link.Q("fp") ?? "chrome",
                ["publicKey"] = link.Q("pbk") ?? throw new ParseError("The REALITY link has no public key (pbk)."),
                ["shortId"] = link.Q("sid") ?? "",
                ["spiderX"] = link.Q("spx") ?? "",
            };
        }
        else if (security != "none") throw new ParseError($"The security “{security}” isn’t supported.");
        if (security != "none") stream["security"] = security;
        return stream;
    }

    static JsonNode Json(string text, string key) =>
        Js.ParseJsonOrNull(text) as JsonObject ?? throw new ParseError($"The link’s “{key}” isn’t a JSON object.");
}
