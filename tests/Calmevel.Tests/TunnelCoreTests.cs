/*
 * Checks three pieces of the core library separately. The tunnel planner turns a routing config
 * into a tunnel config, resolving and pinning server hosts and adding probe inbounds. Access-log
 * lines are parsed into structured entries. Update manifests are signed, parsed and verified with
 * ECDSA. Each test builds its own inputs, so no state is shared between them.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Calmevel.Core.Config;
using Calmevel.Core.Tunnel;
using Calmevel.Core.Update;

namespace Calmevel.Tests;

public class TunnelCoreTests
{
    /// <summary>
    /// Reads a node as a string, giving null when the node itself is missing.
    /// </summary>
    static string? S(JsonNode? n) => n?.GetValue<string>();

    [Fact]
    public void PlanTurnsTheAppConfigIntoATunnelWithPinnedServersAndProbes()
    {
        // One server is given by hostname, so the planner must resolve it; the other uses a
        // literal IP.
        var primary = new ConfigServer("p", ServerParser.ParseServer("trojan://pw@srv.example.com:443#p").Server!.Outbound);
        var other = new ConfigServer("o", ServerParser.ParseServer("trojan://pw@5.6.7.8:443#o").Server!.Outbound);
        var built = Routing.BuildConfig(primary, [primary, other],
            [new RoutingRule { Id = "r", Match = new RuleMatch.Ip(["9.9.9.9"]), Target = new RuleTarget.Server("o") },
             new RoutingRule { Id = "d", Match = new RuleMatch.Ip(["8.8.4.4"]), Target = RuleTarget.Direct }], RuleTarget.Selected);
        var asked = new List<string>();

        // The resolver records every host it is asked about and returns both an IPv4 and an IPv6
        // address for the server host. The port allocator hands out n consecutive ports starting
        // at 20000.
        var plan = TunnelPlanner.Plan(built.Config, "/rules", hosts =>
        {
            asked.AddRange(hosts);
            return new Dictionary<string, string[]> { ["srv.example.com"] = ["1.2.3.4", "2001:db8::1"], [TunnelPlanner.ProbeHost] = ["104.16.0.1"] };
        }, "Ethernet", n => [.. Enumerable.Range(20000, n)], accessLog: "/logs/access.log", localProxyPort: 1080);

        Assert.Equal([TunnelPlanner.ProbeHost, "srv.example.com"], asked);
        // Only the IPv4 address of the resolved host appears, with the literal IP after it; the
        // IPv6 answer is left out.
        Assert.Equal(["1.2.3.4", "5.6.7.8"], plan.ServerIps);
        // There is one probe for each server outbound, then one for direct.
        Assert.Equal(["server-p", "server-o", "direct"], plan.Probes.Select(p => p.OutboundTag));
        var config = plan.Config;
        var inbounds = config["inbounds"]!.AsArray();
        Assert.Equal(["tun-in", "local-proxy", "probe-0", "probe-1", "probe-2"], inbounds.Select(i => S(i!["tag"])));
        Assert.Equal(1080, (int)inbounds[1]!["port"]!);
        Assert.Equal(plan.Probes[1].User, S(inbounds[3]!["settings"]!["accounts"]![0]!["user"]));
        var rules = config["routing"]!["rules"]!.AsArray();
        // Probe routing rules come first and in reverse inbound order.
        Assert.Equal(["probe-2", "probe-1", "probe-0"], rules.Take(3).Select(r => S(r!["inboundTag"]![0])));
        Assert.Equal("1.2.3.4", S(config["dns"]!["hosts"]!["srv.example.com"]![0]));
        // The first outbound is bound to the given interface and resolves with UseIP.
        Assert.Equal(("Ethernet", "UseIP"), (S(config["outbounds"]![0]!["streamSettings"]!["sockopt"]!["interface"]), S(config["outbounds"]![0]!["streamSettings"]!["sockopt"]!["domainStrategy"])));
        Assert.Equal("/logs/access.log", S(config["log"]!["access"]));
        // Planning leaves the input config untouched, so it still has no inbounds.
        Assert.Null(built.Config["inbounds"]);
        // An empty config with no interface is rejected.
        Assert.Throws<InvalidOperationException>(() => TunnelPlanner.Plan(new JsonObject(), "/r", _ => new Dictionary<string, string[]>(), null, _ => []));
    }

    [Fact]
    public void AccessLogLinesBecomeEntries()
    {
        var e = AccessLog.Parse("2026/07/14 09:12:05.123 from tcp:10.20.20.2:51344 accepted tcp:youtube.com:443 [tun-in -> server-abc]")!;
        Assert.Equal(("tcp", "youtube.com", 443, "10.20.20.2:51344"), (e.Network, e.Host, e.Port, e.From));
        Assert.Equal(("server", "abc", "VPN adapter", "youtube.com:443"), (e.RouteKind, e.ServerId, e.Source, e.Destination));
        // The expected time has no milliseconds, so the ".123" fraction must be dropped.
        Assert.Equal(new DateTime(2026, 7, 14, 9, 12, 5), e.Time);

        // The destination is a URL whose query contains a colon, yet port 8080 is still found. The
        // ">>" separator is accepted too.
        var http = AccessLog.Parse("2026/07/14 09:12:07 from tcp:10.20.20.2:51345 accepted http://example.com:8080/a?b=c:d [local-proxy >> direct]")!;
        Assert.Equal(("http", "example.com", 8080, "direct", "Local proxy"), (http.Network, http.Host, http.Port, http.RouteKind, http.Source));

        // Bracketed IPv6 addresses are unwrapped, and a rejected line without a route tag maps to
        // "block".
        var v6 = AccessLog.Parse("2026/07/14 09:12:08 from udp:[fd00::2]:5353 rejected udp:[2001:db8::1]:53")!;
        Assert.Equal(("2001:db8::1", 53, "block", "[2001:db8::1]:53"), (v6.Host, v6.Port, v6.RouteKind, v6.Destination));
        // Traffic arriving on a probe inbound is flagged as internal.
        Assert.True(AccessLog.Parse("2026/07/14 09:12:09 from 127.0.0.1:1 accepted cp.cloudflare.com:80 [probe-0 -> server-p]")!.IsInternal);
        Assert.Null(AccessLog.Parse("Xray 25.1 started"));
    }

    [Fact]
    public void UpdateFeedIsSignedParsedAndVerified()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var privateKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey());
        var sha = new string('A', 64);
        const string url = "https://updates.example/Calmevel-Setup.exe";
        // The signature is made over "v1.3" while the JSON carries "1.3", and verification below
        // still passes.
        var signature = UpdateFeed.Sign("v1.3", url, sha, privateKey);
        var json = new JsonObject { ["version"] = "1.3", ["url"] = url, ["sha256"] = sha, ["signature"] = signature, ["notes"] = "n" }.ToJsonString();

        var (manifest, error) = UpdateFeed.Parse(json);
        Assert.Null(error);
        Assert.Null(UpdateFeed.Verify(manifest!, publicKey));
        Assert.True(UpdateFeed.IsNewer(manifest!.Version, new Version(1, 2, 9)));
        Assert.False(UpdateFeed.IsNewer(manifest.Version, new Version(1, 3, 0, 0)));

        // Changing the URL or the checksum after signing breaks the signature.
        Assert.Contains("doesn’t match", UpdateFeed.Verify(manifest with { Url = url + "?x" }, publicKey));
        Assert.Contains("doesn’t match", UpdateFeed.Verify(manifest with { Sha256 = new string('b', 64) }, publicKey));
        Assert.Contains("HTTPS", UpdateFeed.Verify(manifest with { Url = "http://updates.example/a.exe" }, publicKey));
        Assert.Contains("checksum", UpdateFeed.Verify(manifest with { Sha256 = "abc" }, publicKey));
        Assert.Contains("isn’t signed", UpdateFeed.Parse("""{"version":"1.4","url":"https://x"}""").Error);
        // A version with five parts fails to parse.
        Assert.Contains("isn’t a version", UpdateFeed.Parse("""{"version":"1.2.3.4.5","url":"https://x","sha256":"a","signature":"b"}""").Error);
        Assert.Contains("valid JSON", UpdateFeed.Parse("[1]").Error);
    }
}
