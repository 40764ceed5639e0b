namespace Calmevel.Core.Config;

/// <summary>One geosite or geoip tag inside a rule file.</summary>
public sealed record RuleListTag(RuleFileId File, string Tag);

/// <summary>A list a rule can tick: the sites (<see cref="Domains"/>) and addresses
/// (<see cref="Ips"/>) it matches, and where such traffic usually belongs.</summary>
public sealed record RuleList(
    string Id,
    string Title,
    string Subtitle,
    RuleListGroup Group,
    Suggested Suggested,
    IReadOnlyList<RuleListTag> Domains,
    IReadOnlyList<RuleListTag> Ips)
{
    public static IReadOnlyList<RuleList> All { get; } =
    [
        new("iran", "Iranian sites", "Sites and addresses in Iran", RuleListGroup.Regional, Suggested.Direct,
            [new(RuleFileId.IrSite, "ir")], [new(RuleFileId.IrIp, "ir")]),
        new("russia", "Russian sites", "Sites and addresses in Russia", RuleListGroup.Regional, Suggested.Direct,
            [new(RuleFileId.RuSite, "category-ru")], [new(RuleFileId.RuIp, "ru")]),
        new("russia-blocked", "Blocked in Russia", "Sites and addresses blocked in Russia", RuleListGroup.Regional, Suggested.Proxy,
            [new(RuleFileId.RuSite, "ru-blocked")], [new(RuleFileId.RuIp, "ru-blocked")]),
        new("china", "Chinese sites", "Sites and addresses in mainland China", RuleListGroup.Regional, Suggested.Direct,
            [new(RuleFileId.CnSite, "cn")], [new(RuleFileId.CnIp, "cn")]),
        new("private", "Local network", "Private and LAN addresses", RuleListGroup.Regional, Suggested.Direct,
            [], [new(RuleFileId.CnIp, "private")]),
        new("google", "Google", "Google, YouTube and Gmail", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "google")], [new(RuleFileId.CnIp, "google")]),
        new("telegram", "Telegram", "", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "telegram")], [new(RuleFileId.CnIp, "telegram")]),
        new("meta", "Meta", "Facebook, Instagram and WhatsApp", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "facebook"), new(RuleFileId.CnSite, "instagram"), new(RuleFileId.CnSite, "whatsapp")],
            [new(RuleFileId.CnIp, "facebook")]),
        new("twitter", "X (Twitter)", "", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "twitter")], [new(RuleFileId.CnIp, "twitter")]),
        new("netflix", "Netflix", "", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "netflix")], [new(RuleFileId.CnIp, "netflix")]),
        new("openai", "OpenAI", "ChatGPT and the OpenAI API", RuleListGroup.Services, Suggested.Proxy,
            [new(RuleFileId.CnSite, "openai")], [new(RuleFileId.IrIp, "openai")]),
        new("ads", "Ads and trackers", "Advertising and tracking domains", RuleListGroup.Protection, Suggested.Block,
            [new(RuleFileId.IrSite, "category-ads-all")], []),
        new("malware", "Malware and phishing", "Known malware, phishing and cryptominer sites", RuleListGroup.Protection, Suggested.Block,
            [new(RuleFileId.IrSite, "malware"), new(RuleFileId.IrSite, "phishing"), new(RuleFileId.IrSite, "cryptominers")],
            [new(RuleFileId.IrIp, "malware"), new(RuleFileId.IrIp, "phishing")]),
    ];

    public static RuleList? Find(string id) => All.FirstOrDefault(l => l.Id == id);

    /// <summary>The rule files the given lists read, each once, in first-use order.</summary>
    public static IEnumerable<RuleFileId> FilesFor(IEnumerable<string> listIds) =>
        listIds.Select(Find).OfType<RuleList>()
            .SelectMany(l => l.Domains.Concat(l.Ips))
            .Select(t => t.File)
            .Distinct();
}
