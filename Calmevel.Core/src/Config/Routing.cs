/*
 * Validates the entries users type into routing rules (IP or CIDR, domain parts, regex patterns)
 * and turns a primary server, the stored servers and an ordered rule list into a full Xray JSON
 * config. BuildConfig decides whether rest-of-traffic needs a synthetic catch-all rule, then calls
 * BuildXrayConfig. BuildXrayConfig maps each enabled rule to one or more routing entries,
 * gathering the servers the rules reference and the geo-data files they need. It then emits one
 * tagged outbound per referenced server, plus direct and block. The remaining helpers produce
 * short labels for display.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

/// <summary>A custom routing rule: which connections it matches, and where they go.</summary>
public sealed record RoutingRule
{
    /// <summary>
    /// Used as the ruleTag of the generated routing entry; list rules get "-domains" and "-ips"
    /// appended to it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The default empty list match produces no routing entry, because it yields no patterns.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("match")]
    public RuleMatch Match { get; init; } = new RuleMatch.Lists(new List<string>());

    [System.Text.Json.Serialization.JsonPropertyName("target")]
    public RuleTarget Target { get; init; } = RuleTarget.Direct;
}

/// <summary>A prepared server to route to: an id ("primary" or a stored-server id)
/// plus its Xray outbound JSON (tag to be overwritten).</summary>
public sealed record ConfigServer(string Id, JsonObject Outbound);

/// <summary>The config built for one connect attempt.</summary>
public sealed class BuiltConfig
{
    public JsonObject Config { get; set; } = new();
    /// <summary>Geo-data files the config needs, relative to the working directory.</summary>
    public List<string> RuleFiles { get; set; } = new();
    /// <summary>Names of rules skipped because their target server no longer exists.</summary>
    public List<string> SkippedRules { get; set; } = new();
}

public static class Routing
{
    /// <summary>
    /// BuildConfig looks for this ruleTag on the last routing entry to find the catch-all it
    /// appended.
    /// </summary>
    public const string RestRuleId = "rest-of-traffic";
    public const string RestRuleName = "Rest of traffic";

    // IPv4, strict.
    const string Ipv4 = @"^(25[0-5]|2[0-4]\d|1?\d?\d)(\.(25[0-5]|2[0-4]\d|1?\d?\d)){3}$";

    public static bool IsValidIpOrCidr(string value)
    {
        var parts = value.Split('/');
        if (parts.Length > 2) return false;
        var address = parts[0];
        var v4 = Js.Test(address, Ipv4);
        // The IPv6 test runs only when IPv4 fails. A cheap charset check and a required colon come
        // first, then the structural check.
        var v6 = !v4 && Js.Test(address, @"^[0-9a-f:.]+$", RegexOptions.IgnoreCase)
                     && address.Contains(':') && IsIpv6(address);
        if (!v4 && !v6) return false;
        if (parts.Length == 1) return true;
        var prefix = parts[1];
        if (!Js.Test(prefix, @"^\d+$") || !int.TryParse(prefix, out var bits)) return false;
        return bits >= 0 && bits <= (v4 ? 32 : 128);
    }

    // RFC 4291; a trailing IPv4 part maps to two hex groups.
    static bool IsIpv6(string address)
    {
        // More than one "::" gives three or more halves and is rejected. Example: "2001:db8::1"
        // gives halves "2001:db8" and "1".
        var halves = address.Split(new[] { "::" }, StringSplitOptions.None);
        if (halves.Length > 2) return false;
        // An empty half adds no groups. A stray single colon, as in "1:::2", leaves an empty group
        // that fails the 1–4 hex digit check below.
        var groups = halves.SelectMany(p =>
            p.Length == 0 ? Array.Empty<string>() : p.Split(':')).ToList();
        var v4Tail = 0;
        if (groups.Count > 0 && groups[^1].Contains('.'))
        {
            if (!Js.Test(groups[^1], Ipv4)) return false;
            v4Tail = 1;
        }
        var hex = v4Tail == 1 ? groups.Take(groups.Count - 1).ToList() : groups;
        if (!hex.All(g => Js.Test(g, @"^[0-9a-f]{1,4}$", RegexOptions.IgnoreCase))) return false;
        var total = hex.Count + v4Tail * 2;
        return halves.Length == 2 ? total < 8 : total == 8;
    }

    /// <summary>
    /// Keyword mode accepts any mix of letters, digits, dots and hyphens. Other modes need a
    /// hostname of 1–253 characters made of labels up to 63 characters that don't end in a hyphen.
    /// Underscores are allowed in earlier labels, but in the last label only as its first
    /// character.
    /// </summary>
    public static bool IsValidDomainPart(string value, DomainMode mode)
    {
        if (mode == DomainMode.Keyword) return Js.Test(value, @"^[a-z0-9\.-]+$", RegexOptions.IgnoreCase);
        return Js.Test(value,
            @"^(?=.{1,253}$)([a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?\.)*[a-z0-9_]([a-z0-9-]{0,61}[a-z0-9])?$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Why this pattern isn't valid; null if it is.</summary>
    public static string? RegexError(string pattern)
    {
        // This textual check runs before compiling because .NET's Regex accepts lookarounds and
        // backreferences, so compiling alone would not reject them.
        if (Js.Test(pattern, @"\(\?[=!]|\(\?<[=!]|\\[1-9]"))
            return "Lookarounds and backreferences aren’t supported";
        try { _ = new Regex(pattern); return null; }
        catch (ArgumentException) { return "Not a valid regular expression"; }
    }

    /// <summary>Paste-friendly: entries separated by commas and/or newlines.</summary>
    public static List<string> SplitEntries(string text) =>
        Js.Lines(text).SelectMany(line => line.Split(','))
          .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <returns>Invalid entries, in order. Empty if all are valid.</returns>
    public static List<string> InvalidEntries(RuleMatch match)
    {
        // Returns the raw entries as typed. Domain values are checked with any leading "*."
        // removed, or through RegexError in regex mode. List ids count as invalid when
        // RuleList.Find can't resolve them. Other match types report nothing.
        return match switch
        {
            RuleMatch.Ip ip => ip.Values.Where(v => !IsValidIpOrCidr(v)).ToList(),
            RuleMatch.Domain d => d.Values.Where(v =>
                d.Mode == DomainMode.Regex
                    ? RegexError(v) != null
                    : !IsValidDomainPart(StripWildcard(v), d.Mode)).ToList(),
            RuleMatch.Lists l => l.ListIds.Where(id => RuleList.Find(id) == null).ToList(),
            _ => new List<string>(),
        };
    }

    /// <summary>
    /// Removes only one leading "*.": "*.example.com" becomes "example.com", while "*.*.x" becomes
    /// "*.x" and then fails validation.
    /// </summary>
    static string StripWildcard(string v) =>
        v.StartsWith("*.") ? v[2..] : v;

    /// <summary>
    /// The same string is written as an outbound's tag and as a rule's outboundTag, so both must
    /// come from here to match.
    /// </summary>
    public static string ServerTag(string id) => "server-" + id;

    /// <summary>
    /// Builds the full Xray JSON. Enabled rules become routing rules in order; only the
    /// servers they reference (plus the primary) become outbounds.
    /// </summary>
    public static BuiltConfig BuildXrayConfig(
        ConfigServer primary, IReadOnlyList<ConfigServer> servers, IEnumerable<RoutingRule> rules)
    {
        // Servers are kept once each by Id. The primary is first even when no rule uses it, and
        // Xray sends unmatched traffic to the first outbound.
        var referenced = new List<ConfigServer> { primary }; // [0] is always the primary profile
        var routing = new JsonArray();
        var ruleFiles = new List<string>();
        var skippedRules = new List<string>();

        // Disabled rules are dropped, but the order of the rest is kept, since Xray applies the
        // first matching rule.
        foreach (var rule in rules.Where(r => r.Enabled))
        {
            string outTag;
            switch (rule.Target)
            {
                case RuleTarget.DirectTarget: outTag = "direct"; break;
                case RuleTarget.BlockTarget: outTag = "block"; break;
                case RuleTarget.Server s:
                {
                    // A server target with a null Id means the primary server.
                    var id = s.Id ?? primary.Id;
                    var target = id == primary.Id ? primary : servers.FirstOrDefault(x => x.Id == id);
                    // The rule is named in SkippedRules and emits nothing.
                    if (target == null) { skippedRules.Add(rule.Name); continue; } // server deleted
                    if (!referenced.Any(u => u.Id == target.Id)) referenced.Add(target);
                    outTag = ServerTag(target.Id);
                    break;
                }
                // An unrecognised target skips the rule without recording it in SkippedRules.
                default: continue;
            }

            switch (rule.Match)
            {
                case RuleMatch.Ip ip:
                {
                    // Invalid entries are dropped silently. If none remain, the rule emits nothing
                    // and is not reported as skipped.
                    var valid = ip.Values.Where(IsValidIpOrCidr).ToList();
                    if (valid.Count == 0) continue;
                    routing.Add(new JsonObject
                    {
                        ["type"] = "field", ["ruleTag"] = rule.Id,
                        ["ip"] = Js.ToArray(valid), ["outboundTag"] = outTag,
                    });
                    break;
                }
                case RuleMatch.Domain d:
                {
                    var prefix = DomainModes.XrayPrefix(d.Mode);
                    // Each value is validated on its own by wrapping it in a one-value Domain
                    // match. Non-regex values lose the wildcard and are lower-cased, so
                    // "*.Example.COM" becomes the prefix plus "example.com". Regex values keep
                    // their case.
                    var patterns = d.Values.Where(v => InvalidEntries(new RuleMatch.Domain(d.Mode, new() { v })).Count == 0)
                        .Select(v => prefix + (d.Mode == DomainMode.Regex ? v : StripWildcard(v).ToLowerInvariant()))
                        .ToList();
                    if (patterns.Count == 0) continue;
                    routing.Add(new JsonObject
                    {
                        ["type"] = "field", ["ruleTag"] = rule.Id,
                        ["domain"] = Js.ToArray(patterns), ["outboundTag"] = outTag,
                    });
                    break;
                }
                case RuleMatch.Lists l:
                {
                    // Domains and IPs go into separate entries because conditions within one Xray
                    // rule must all match. Separate entries keep a match on either one sufficient.
                    var domainPatterns = new List<string>();   // geosite/domain mix
                    var ipPatterns = new List<string>();       // geoip/ip mix
                    foreach (var listId in l.ListIds)
                    {
                        var list = RuleList.Find(listId);
                        // A list that no longer resolves contributes nothing, and the rule still
                        // uses whatever the other lists provide.
                        if (list == null) continue; // deleted since it was saved
                        foreach (var tag in list.Domains)
                        {
                            // Each geo-data file name is recorded once, in first-seen order, and
                            // patterns take the form "ext:file:tag".
                            var fname = RuleFiles.Get(tag.File).FileName;
                            if (!ruleFiles.Contains(fname)) ruleFiles.Add(fname);
                            domainPatterns.Add($"ext:{fname}:{tag.Tag}");
                        }
                        foreach (var tag in list.Ips)
                        {
                            var fname = RuleFiles.Get(tag.File).FileName;
                            if (!ruleFiles.Contains(fname)) ruleFiles.Add(fname);
                            ipPatterns.Add($"ext:{fname}:{tag.Tag}");
                        }
                    }
                    if (domainPatterns.Count > 0)
                        routing.Add(new JsonObject
                        {
                            ["type"] = "field", ["ruleTag"] = rule.Id + "-domains",
                            ["domain"] = Js.ToArray(domainPatterns), ["outboundTag"] = outTag,
                        });
                    if (ipPatterns.Count > 0)
                        routing.Add(new JsonObject
                        {
                            ["type"] = "field", ["ruleTag"] = rule.Id + "-ips",
                            ["ip"] = Js.ToArray(ipPatterns), ["outboundTag"] = outTag,
                        });
                    break;
                }
                default: continue;
            }
        }

        var outbounds = new JsonArray();
        foreach (var (id, outbound) in referenced) // clone: setting the tag must not change the stored outbound
        {
            var ob = Js.CloneObject(outbound);
            ob["tag"] = ServerTag(id);
            outbounds.Add(ob);
        }
        // These tags match the "direct" and "block" outTag values that rules use above.
        outbounds.Add(new JsonObject { ["protocol"] = "freedom", ["tag"] = "direct" });
        outbounds.Add(new JsonObject { ["protocol"] = "blackhole", ["tag"] = "block" });

        return new BuiltConfig
        {
            Config = new JsonObject
            {
                ["log"] = new JsonObject { ["loglevel"] = "warning" },
                ["outbounds"] = outbounds,
                ["routing"] = new JsonObject
                {
                    ["domainStrategy"] = "AsIs",
                    ["rules"] = routing,
                },
            },
            RuleFiles = ruleFiles,
            SkippedRules = skippedRules,
        };
    }

    /// <summary>
    /// Appends a catch-all rule only when rest-of-traffic targets something other than the primary
    /// server. Unmatched traffic already reaches the primary as the first outbound.
    /// </summary>
    public static BuiltConfig BuildConfig(
        ConfigServer primary, IReadOnlyList<ConfigServer> servers,
        IReadOnlyList<RoutingRule> rules, RuleTarget rest)
    {
        // Rest of traffic goes to the primary server: skip the synthetic rest-of-traffic wrapper.
        if (rest == null
            || (rest is RuleTarget.Server plain && plain.Id == null
                || rest is RuleTarget.Server s && s.Id == primary.Id))
            return BuildXrayConfig(primary, servers, rules);

        var routingRest = new RoutingRule
        {
            Id = RestRuleId, Name = RestRuleName, Enabled = true,
            Match = new RuleMatch.Ip(new List<string> { "0.0.0.0/0", "::/0" }),
            Target = rest,
        };
        // The catch-all goes last, so it only sees traffic that no user rule matched. If its
        // target server was deleted, it lands in SkippedRules instead and the DNS pin below is not
        // added.
        var built = BuildXrayConfig(primary, servers, rules.Append(routingRest));

        // Pin DNS (:53) to the tunnel resolvers through the primary server, placed just
        // before the final catch-all so lookups don't follow the rest-of-traffic target.
        var cfgRules = (JsonArray)built.Config["routing"]!["rules"]!;
        // The catch-all's IP entries are always valid, so it is the last entry exactly when its
        // target resolved.
        if (cfgRules.Count > 0 && cfgRules[^1]?["ruleTag"]?.GetValue<string>() == RestRuleId)
        {
            // An IP matcher leaves a request by name unmatched (domainStrategy AsIs), so the
            // catch-all matches every connection instead.
            var catchAll = cfgRules[^1]!.AsObject();
            catchAll.Remove("ip");
            catchAll["network"] = "tcp,udp";
            // Insert at Count-1 puts the DNS rule after every user rule but before the catch-all.
            // Example: with 3 user entries plus the catch-all (Count 4), it goes to index 3.
            cfgRules.Insert(cfgRules.Count - 1, new JsonObject
            {
                ["type"] = "field", ["ruleTag"] = "tunnel-dns",
                ["ip"] = Js.ToArray(TunnelDns.Servers),
                ["port"] = "53",
                ["outboundTag"] = ServerTag(primary.Id),
            });
        }
        return built;
    }
    /// <summary>
    /// Block and unrecognised targets yield null. A server with a null Id resolves to the primary's
    /// tag.
    /// </summary>
    public static string? OutboundTag(RuleTarget target, string primaryId) => target switch
    {
        RuleTarget.Server s => ServerTag(s.Id ?? primaryId),
        RuleTarget.DirectTarget => "direct",
        _ => null,
    };

    /// <summary>
    /// Produces the short summary shown for a rule's match.
    /// </summary>
    public static string DescribeMatch(RuleMatch match)
    {
        switch (match)
        {
            case RuleMatch.Lists l:
            {
                var names = l.ListIds.Select(id => RuleList.Find(id)?.Title ?? id).ToList();
                // Example: lists A, B, C, D give "A, B +2". An unresolved id is shown as the raw
                // id.
                return names.Count <= 2 ? string.Join(", ", names) : $"{string.Join(", ", names.Take(2))} +{names.Count - 2}";
            }
            case RuleMatch.Ip ip:
                // Anything other than exactly one entry is shown as a count, including "0 IP
                // ranges".
                return ip.Values.Count == 1 ? ip.Values[0] : $"{ip.Values.Count} IP ranges";
            case RuleMatch.Domain d:
                return d.Values.Count == 1
                    ? $"{DomainModes.Label(d.Mode)} {d.Values[0]}"
                    : $"{d.Values.Count} domains ({DomainModes.Label(d.Mode).ToLowerInvariant()})";
            default:
                return "";
        }
    }

    /// <summary>
    /// The { Id: null } arm must come before the general Server arm, or a null Id would be looked
    /// up among the servers and shown as "Deleted server".
    /// </summary>
    public static string TargetLabel(RuleTarget target, IEnumerable<StoredServer> servers) => target switch
    {
        RuleTarget.DirectTarget => "Direct (no VPN)",
        RuleTarget.Server { Id: null } => "Selected server",
        RuleTarget.Server s => servers.FirstOrDefault(x => x.Id == s.Id)?.Name ?? "Deleted server",
        RuleTarget.BlockTarget => "Block",
        _ => "",
    };
}
