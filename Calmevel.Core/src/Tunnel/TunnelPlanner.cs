using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Calmevel.Core.Config;

namespace Calmevel.Core.Tunnel;

/// <summary>One local proxy leg the Exit probe reads through</summary>
public sealed record ProbeSpec(string OutboundTag, string InboundTag, int Port,
    string? User, string? Pass);

/// <summary>A complete tunnel build: the Xray config, what to pin and what to probe</summary>
public sealed record TunnelPlan(
    JsonObject Config,
    IReadOnlyList<ProbeSpec> Probes,
    IReadOnlyList<string> ServerIps);

/// <summary>
/// Turns the app's xray config into one running as the TUN data plane.
/// </summary>
public static class TunnelPlanner
{
    public const int Mtu = 1360;
    public const string TunName = "CalmevelTun";
    public const string TunAddress = "198.18.0.1";
    public const string TunGateway = "198.18.0.2";
    /// <summary>
    /// ProbeHost is always the first name resolved and pinned, but its addresses are kept out of
    /// ServerIps.
    /// </summary>
    public const string ProbeHost = "cp.cloudflare.com";

    private static readonly HashSet<string> NotProxies = ["freedom", "blackhole", "dns", "loopback"];

    /// <summary>
    /// Rewrites the app config into the TUN config. Server addresses are resolved up front and pinned, so
    /// xray does not resolve them itself (a DNS query through the TUN would be routed into it again).
    /// `resolve` maps a list of hostnames to their addresses. The app config is not modified.
    /// </summary>
    public static TunnelPlan Plan(
        JsonObject appConfig,
        string rulesDir,
        Func<IReadOnlyList<string>, IReadOnlyDictionary<string, string[]>> resolve,
        string? physicalInterface,
        Func<int, int[]> freePorts,
        string? accessLog = null,
        int? localProxyPort = null)
    {
        var config = Js.CloneObject(appConfig);
        // These are the objects inside config's own outbounds array, so edits below land in
        // config; entries that aren't objects are dropped, and a missing or non-array outbounds
        // gives an empty list and the exception.
        var outbounds = (config["outbounds"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (outbounds.Count == 0)
            throw new InvalidOperationException("The config has no server");

        // The first outbound is the default proxy; it needs a tag to be probed.
        // The first outbound's tag is read back in ProbedTags with a non-null cast, so it must be
        // set before that call.
        outbounds[0]["tag"] ??= "proxy";
        foreach (var outbound in outbounds)
            outbound.Remove("sendThrough");

        // HostnamesIn puts ProbeHost first, so resolve always gets at least one name;
        // ApplyAddresses then pins whatever came back.
        var hosts = HostnamesIn(outbounds);
        var addresses = resolve(hosts);
        ApplyAddresses(config, outbounds, addresses, physicalInterface);

        // The access log is only written when a log file is given.
        config["log"] = accessLog is null
            ? new JsonObject { ["loglevel"] = "warning" }
            : new JsonObject { ["loglevel"] = "info", ["access"] = accessLog };

        // An existing env object keeps its other keys; the asset location makes Xray load its rule
        // files from rulesDir.
        var env = config["env"] as JsonObject ?? new JsonObject();
        env["xray.location.asset"] = rulesDir;
        config["env"] = env;

        var inbounds = (config["inbounds"] as JsonArray)?.OfType<JsonObject>().Select(o => Js.CloneObject(o)).ToList()
                       ?? [];
        // The TUN inbound goes in at index 0 so it comes before every inbound from the app config,
        // and the local proxy and probe inbounds are appended after them.
        inbounds.Insert(0, new JsonObject
        {
            ["protocol"] = "tun",
            ["tag"] = "tun-in",
            ["settings"] = new JsonObject { ["name"] = TunName, ["mtu"] = Mtu },
            ["sniffing"] = new JsonObject
            {
                ["enabled"] = true,
                ["destOverride"] = new JsonArray("http", "tls", "quic"),
                ["routeOnly"] = true,
            },
        });

        // An optional local proxy, sniffed like the TUN.
        if (localProxyPort is > 0 and < 65536)
            inbounds.Add(new JsonObject
            {
                ["protocol"] = "mixed",
                ["tag"] = "local-proxy",
                ["listen"] = "127.0.0.1",
                ["port"] = localProxyPort.Value,
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
                ["sniffing"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["destOverride"] = new JsonArray("http", "tls", "quic"),
                    ["routeOnly"] = true,
                },
            });

        // ProbedTags sees only the app's own rules here, because the probe rules are written back
        // to routing later; with outbound tags proxy, server-2, server-2 and a rule naming direct
        // it returns proxy, server-2, direct, so three ports are requested.
        var probedTags = ProbedTags(config, outbounds);
        // freePorts must return at least as many ports as there are tags; each one is read by
        // index below.
        var allocated = freePorts(probedTags.Count);
        var probes = new List<ProbeSpec>();

        var routing = config["routing"] as JsonObject ?? new JsonObject();
        var rules = (routing["rules"] as JsonArray)?.OfType<JsonObject>().Select(o => Js.CloneObject(o)).ToList()
                    ?? [];
        for (var index = 0; index < probedTags.Count; index++)
        {
            // Fresh random credentials on every build mean a probe inbound answers only to a
            // holder of this plan's ProbeSpec; inbound tags run probe-0, probe-1 and so on.
            var probe = new ProbeSpec(probedTags[index], $"probe-{index}", allocated[index],
                Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            probes.Add(probe);
            inbounds.Add(new JsonObject
            {
                ["protocol"] = "http",
                ["listen"] = "127.0.0.1",
                ["port"] = probe.Port,
                ["tag"] = probe.InboundTag,
                ["settings"] = new JsonObject
                {
                    ["accounts"] = new JsonArray(new JsonObject { ["user"] = probe.User, ["pass"] = probe.Pass }),
                },
            });
            // Each probe rule goes to the front, ahead of every app rule, so a request on a probe
            // inbound is matched by its inboundTag before any domain or IP rule can send it
            // elsewhere; their order among themselves does not matter because each names a
            // different inbound.
            rules.Insert(0, new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JsonArray(probe.InboundTag),
                ["outboundTag"] = probe.OutboundTag,
            });
        }

        // Fresh arrays replace the old ones, and the routing object is created when the app config
        // had none.
        config["inbounds"] = new JsonArray(inbounds.Cast<JsonNode?>().ToArray());
        routing["rules"] = new JsonArray(rules.Cast<JsonNode?>().ToArray());
        config["routing"] = routing;

        // Clones, not the parsed objects: those still belong to the original outbounds array.
        config["outbounds"] = new JsonArray(outbounds.Select(o => (JsonNode?)Js.CloneObject(o)).ToArray());

        var serverIps = addresses
            .Where(kv => kv.Key != ProbeHost)
            .SelectMany(kv => kv.Value)
            .Concat(LiteralIps(outbounds))
            .Where(ip => IPAddress.TryParse(ip, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
            .Distinct()
            .ToList();

        return new TunnelPlan(config, probes, serverIps);
    }

    /// <summary>
    /// The tags to probe: the first outbound, every other server-* tag, and direct when some rule names it.
    /// </summary>
    internal static List<string> ProbedTags(JsonObject config, List<JsonObject> outbounds)
    {
        // The first outbound's tag is always included whatever its name; later outbounds count
        // only when tagged server-something, once each, in config order, and direct is added when
        // any app rule routes to it, even with no outbound of that tag.
        var tags = new List<string> { (string)outbounds[0]["tag"]! };
        foreach (var outbound in outbounds.Skip(1))
        {
            var tag = outbound["tag"]?.GetValue<string>();
            if (tag?.StartsWith("server-") == true && !tags.Contains(tag)) tags.Add(tag);
        }

        var configRules = (config["routing"]?["rules"] as JsonArray)?.OfType<JsonObject>()
                          ?? Enumerable.Empty<JsonObject>();
        if (configRules.Any(r => r["outboundTag"]?.GetValue<string>() == "direct")) tags.Add("direct");

        return tags;
    }

    public static List<string> HostnamesIn(IEnumerable<JsonObject> outbounds)
    {
        var hosts = new List<string> { ProbeHost };
        foreach (var host in Endpoints(outbounds))
            if (!IPAddress.TryParse(host, out _) && !hosts.Contains(host)) hosts.Add(host);
        return hosts;
    }

    private static IEnumerable<string> LiteralIps(IEnumerable<JsonObject> outbounds) =>
        Endpoints(outbounds).Where(host => IPAddress.TryParse(host, out _));

    private static IEnumerable<string> Endpoints(IEnumerable<JsonObject> outbounds)
    {
        foreach (var outbound in outbounds)
        {
            // Addresses come from settings.address, each vnext and servers entry's address, and
            // each peer's endpoint host; null or empty candidates are skipped, and an outbound
            // without settings yields nothing.
            var settings = outbound["settings"] as JsonObject ?? new JsonObject();
            var candidates = new List<string?> { settings["address"]?.ToString() };
            foreach (var key in new[] { "vnext", "servers" })
                foreach (var server in (settings[key] as JsonArray)?.OfType<JsonObject>()
                                       ?? Enumerable.Empty<JsonObject>())
                    candidates.Add(server["address"]?.ToString());
            foreach (var peer in (settings["peers"] as JsonArray)?.OfType<JsonObject>()
                                 ?? Enumerable.Empty<JsonObject>())
                candidates.Add(HostOfEndpoint(peer["endpoint"]?.ToString()));
            foreach (var candidate in candidates)
                if (!string.IsNullOrEmpty(candidate))
                    yield return candidate;
        }
    }

    internal static string? HostOfEndpoint(string? endpoint)
    {
        if (string.IsNullOrEmpty(endpoint))
            return null;
        // A bracketed IPv6 keeps what lies between the brackets, so [2001:db8::1]:51820 gives
        // 2001:db8::1; otherwise everything before the first colon is kept, so example.org:51820
        // gives example.org.
        if (endpoint.StartsWith('['))
        {
            var close = endpoint.IndexOf(']');
            if (close > 0)
                return endpoint[1..close];
        }
        return endpoint.Split(':')[0];
    }

    private static void ApplyAddresses(JsonObject config, List<JsonObject> outbounds,
        IReadOnlyDictionary<string, string[]> addresses, string? physicalInterface)
    {
        // Nothing is pinned when no lookup succeeded; otherwise each resolved host goes into
        // dns.hosts unless the app config already maps it, so the app's own entries win.
        if (addresses.Count > 0)
        {
            var dns = config["dns"] as JsonObject ?? new JsonObject();
            var hosts = dns["hosts"] as JsonObject ?? new JsonObject();
            foreach (var (host, ips) in addresses)
                if (!hosts.ContainsKey(host))
                    hosts[host] = Js.ToArray(ips);
            dns["hosts"] = hosts;
            config["dns"] = dns;
        }

        foreach (var outbound in outbounds)
        {
            var protocol = outbound["protocol"]?.GetValue<string>();
            // Outbounds with these protocols are left exactly as they are.
            if (protocol is "blackhole" or "dns" or "loopback")
                continue;

            if (protocol == "freedom")
            {
                // With UseIP, freedom resolves destination domains through Xray's own DNS, which
                // now holds the pinned hosts; an existing domainStrategy is kept.
                var settings = outbound["settings"] as JsonObject ?? new JsonObject();
                if (addresses.Count > 0)
                    settings["domainStrategy"] ??= "UseIP";
                outbound["settings"] = settings;
            }

            var stream = outbound["streamSettings"] as JsonObject ?? new JsonObject();
            var sockopt = stream["sockopt"] as JsonObject ?? new JsonObject();
            // Proxy outbounds get UseIP on the socket so the server hostname is answered from
            // dns.hosts; freedom has its strategy in settings and wireguard is left out.
            if (protocol != "freedom" && protocol != "wireguard" && addresses.Count > 0)
                sockopt["domainStrategy"] ??= "UseIP";
            // Binding to the physical interface keeps server connections off the TUN; ??= keeps
            // any value the app config already set.
            if (!string.IsNullOrEmpty(physicalInterface))
                sockopt["interface"] ??= physicalInterface;
            // streamSettings is only written when sockopt has something in it, so outbounds with
            // nothing to set gain no empty objects.
            if (sockopt.Count > 0)
            {
                stream["sockopt"] = sockopt;
                outbound["streamSettings"] = stream;
            }
        }
    }

    /// <summary>
    /// Looks hostnames up concurrently, preferring IPv4 addresses. Lookups that fail or do not finish
    /// within the timeout are left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> ResolveAll(IReadOnlyList<string> hosts,
        TimeSpan? timeout = null)
    {
        // Lookups complete on pool threads, so results must be a concurrent dictionary.
        var results = new ConcurrentDictionary<string, string[]>();
        var lookups = hosts.Select(async host =>
        {
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host);
                var v4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).Distinct().ToArray();
                var v6 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(a => a.ToString()).Distinct().ToArray();
                // IPv4 wins when present; IPv6 is used only for a host with no IPv4 answer, and a
                // host with neither is left out.
                var all = v4.Length > 0 ? v4 : v6;
                if (all.Length > 0)
                    results[host] = all;
            }
            catch
            {
            }
        }).ToArray();
        // Each lookup swallows its own exception, so WaitAll does not throw for failed names; on
        // timeout it returns without throwing and the dictionary holds what finished by then.
        Task.WaitAll(lookups, timeout ?? TimeSpan.FromSeconds(5));
        return results;
    }

    /// <summary>
    /// Distinct free loopback ports, found by letting the OS choose them. The listeners are closed before
    /// the ports are returned.
    /// </summary>
    public static int[] FreeLoopbackPorts(int count)
    {
        // Port 0 asks the OS for any free port; every listener is started before any port is read,
        // so the ports are distinct, and a count of 0 returns an empty array.
        var listeners = Enumerable.Range(0, count)
            .Select(_ => new TcpListener(IPAddress.Loopback, 0))
            .ToList();
        try
        {
            foreach (var listener in listeners)
                listener.Start();
            return listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        }
        finally
        {
            // Stopping in finally frees every port, including after a failed Start, so the caller
            // can bind them.
            foreach (var listener in listeners)
                listener.Stop();
        }
    }
}
