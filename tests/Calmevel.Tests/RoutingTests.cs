using System.Text.Json.Nodes;
using Calmevel.Core.Config;

namespace Calmevel.Tests;

public class RoutingTests
{
    /// <summary>
    /// Server ids become outbound tags with a "server-" prefix, as the assertions below show.
    /// </summary>
    static readonly ConfigServer Primary = new("p", new JsonObject { ["protocol"] = "vless" });
    static readonly ConfigServer Other = new("o", new JsonObject { ["protocol"] = "trojan" });

    static JsonArray RulesOf(BuiltConfig built) => built.Config["routing"]!["rules"]!.AsArray();
    static string? S(JsonNode? n) => n?.GetValue<string>();
    static List<string> Tags(BuiltConfig built) => [.. built.Config["outbounds"]!.AsArray().Select(o => S(o!["tag"])!)];

    static RoutingRule Rule(string id, RuleMatch match, RuleTarget target, bool enabled = true) =>
        new() { Id = id, Name = id, Match = match, Target = target, Enabled = enabled };

    [Fact]
    public void EachMatchKindBecomesXrayRulesInOrder()
    {
        // "off" is disabled and "empty" has only invalid entries, so neither produces a rule;
        // "nope" and "bad domain" are dropped from theirs.
        var built = Routing.BuildConfig(Primary, [Primary, Other],
        [
            Rule("ip", new RuleMatch.Ip(["10.0.0.0/8", "nope", "2001:db8::/32"]), RuleTarget.Direct),
            Rule("dom", new RuleMatch.Domain(DomainMode.Suffix, ["*.Example.COM", "bad domain"]), new RuleTarget.Server("o")),
            Rule("lists", new RuleMatch.Lists(["iran"]), RuleTarget.Block),
            Rule("off", new RuleMatch.Ip(["1.1.1.1"]), RuleTarget.Block, enabled: false),
            Rule("empty", new RuleMatch.Ip(["x"]), RuleTarget.Block),
        ], RuleTarget.Selected);

        var rules = RulesOf(built);
        // A lists rule expands into two Xray rules, the domains one first, then the ips one.
        Assert.Equal(["ip", "dom", "lists-domains", "lists-ips"], rules.Select(r => S(r!["ruleTag"])));
        Assert.Equal(["10.0.0.0/8", "2001:db8::/32"], rules[0]!["ip"]!.AsArray().Select(S));
        // "*." is stripped, the name lowercased, and a suffix match gets the "domain:" prefix.
        Assert.Equal(("domain:example.com", "server-o"), (S(rules[1]!["domain"]![0]), S(rules[1]!["outboundTag"])));
        Assert.Equal(("ext:iran-geosite.dat:ir", "block"), (S(rules[2]!["domain"]![0]), S(rules[2]!["outboundTag"])));
        Assert.Equal("ext:iran-geoip.dat:ir", S(rules[3]!["ip"]![0]));
        Assert.Equal(["iran-geosite.dat", "iran-geoip.dat"], built.RuleFiles);
        // Outbounds are the servers in the order given, then direct, then block.
        Assert.Equal(["server-p", "server-o", "direct", "block"], Tags(built));
    }

    [Fact]
    public void ARestTargetAddsTheCatchAllWithTunnelDnsBeforeIt()
    {
        // A direct rest sends port 53 through the primary server first, then the catch-all rule.
        var built = Routing.BuildConfig(Primary, [Primary, Other], [], RuleTarget.Direct);
        var rules = RulesOf(built);
        Assert.Equal(["tunnel-dns", Routing.RestRuleId], rules.Select(r => S(r!["ruleTag"])));
        Assert.Equal(("server-p", "53"), (S(rules[0]!["outboundTag"]), S(rules[0]!["port"])));
        Assert.Equal(("direct", "tcp,udp"), (S(rules[1]!["outboundTag"]), S(rules[1]!["network"])));
        Assert.Null(rules[1]!["ip"]);

        // A rest that is the primary server or Selected adds no rules at all.
        Assert.Empty(RulesOf(Routing.BuildConfig(Primary, [Primary], [], new RuleTarget.Server("p"))));
        Assert.Empty(RulesOf(Routing.BuildConfig(Primary, [Primary], [], RuleTarget.Selected)));
    }

    [Fact]
    public void RulesAndRestForADeletedServerAreSkipped()
    {
        // Both rule and rest name a server that isn't in the list, so both are skipped and no
        // outbound is made for it.
        var built = Routing.BuildConfig(Primary, [Primary],
            [Rule("gone", new RuleMatch.Ip(["1.2.3.4"]), new RuleTarget.Server("deleted"))], new RuleTarget.Server("deleted"));
        // The rest is reported by RestRuleName, while its ruleTag uses RestRuleId.
        Assert.Equal(["gone", Routing.RestRuleName], built.SkippedRules);
        Assert.Empty(RulesOf(built));
        Assert.Equal(["server-p", "direct", "block"], Tags(built));
    }

    [Theory]
    [InlineData("10.0.0.0/8", true)]
    [InlineData("256.1.1.1", false)]
    [InlineData("1.2.3.4/33", false)]
    [InlineData("1.2.3.4/+8", false)]
    [InlineData("::1", true)]
    [InlineData("2001:db8::/129", false)]
    [InlineData("1::2::3", false)]
    [InlineData("::ffff:1.2.3.4", true)]
    public void IpRangesAreValidated(string value, bool valid) => Assert.Equal(valid, Routing.IsValidIpOrCidr(value));

    [Fact]
    public void DomainsAndPatternsAreValidated()
    {
        Assert.Empty(Routing.InvalidEntries(new RuleMatch.Domain(DomainMode.Suffix, ["*.example.com", "a_b.example.org"])));
        // Invalid entries come back in input order; underscores are accepted in suffix mode.
        Assert.Equal(["-bad.com", "two words"], Routing.InvalidEntries(new RuleMatch.Domain(DomainMode.Exact, ["-bad.com", "ok.com", "two words"])));
        Assert.Empty(Routing.InvalidEntries(new RuleMatch.Domain(DomainMode.Keyword, ["goog"])));
        Assert.Equal("Lookarounds and backreferences aren’t supported", Routing.RegexError("(?=a)b"));
        Assert.Equal("Not a valid regular expression", Routing.RegexError("(a"));
        Assert.Equal(["nope"], Routing.InvalidEntries(new RuleMatch.Lists(["iran", "nope"])));
        // Entries split on commas and line breaks, are trimmed, and empties are dropped.
        Assert.Equal(["a.com", "b.com", "1.2.3.4"], Routing.SplitEntries("a.com, b.com\r\n\n 1.2.3.4 "));
        Assert.Equal("Ends with example.com", Routing.DescribeMatch(new RuleMatch.Domain(DomainMode.Suffix, ["example.com"])));
    }
}
