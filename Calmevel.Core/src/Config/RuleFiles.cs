namespace Calmevel.Core.Config;

/// <summary>One community rule file: its name in the rules folder (the name Xray's <c>ext:</c>
/// reads), where it comes from, its rough size, and the addresses tried in turn.</summary>
public sealed record RuleFile(RuleFileId Id, string FileName, string Source, string Size, IReadOnlyList<string> Urls);

public static class RuleFiles
{
    public static IReadOnlyList<RuleFileId> All { get; } = Enum.GetValues<RuleFileId>();

    private static readonly Dictionary<RuleFileId, RuleFile> Files = new[]
    {
        Release(RuleFileId.IrSite, "iran-geosite.dat", "Chocolate4U/Iran-v2ray-rules", "geosite.dat", "4 MB"),
        Release(RuleFileId.IrIp, "iran-geoip.dat", "Chocolate4U/Iran-v2ray-rules", "geoip.dat", "20 MB"),
        Release(RuleFileId.RuSite, "russia-geosite.dat", "runetfreedom/russia-v2ray-rules-dat", "geosite.dat", "5 MB"),
        Release(RuleFileId.RuIp, "russia-geoip.dat", "runetfreedom/russia-v2ray-rules-dat", "geoip.dat", "20 MB"),
        Release(RuleFileId.CnSite, "china-geosite.dat", "Loyalsoldier/v2ray-rules-dat", "geosite.dat", "7 MB"),
        Release(RuleFileId.CnIp, "china-geoip.dat", "Loyalsoldier/v2ray-rules-dat", "geoip.dat", "18 MB"),
    }.ToDictionary(f => f.Id);

    /// <summary>The project's latest release on GitHub, then the same file through jsDelivr.</summary>
    private static RuleFile Release(RuleFileId id, string fileName, string repo, string asset, string size) =>
        new(id, fileName, $"{asset} from github.com/{repo}", $"~{size}",
        [
            $"https://github.com/{repo}/releases/latest/download/{asset}",
            $"https://cdn.jsdelivr.net/gh/{repo}@release/{asset}",
        ]);

    public static RuleFile Get(RuleFileId id) => Files[id];

    public static RuleFile? ByFileName(string fileName) =>
        Files.Values.FirstOrDefault(f => f.FileName == fileName);
}
