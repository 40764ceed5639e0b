using System.Text.Json;
using Calmevel.Core;
using Calmevel.Core.Config;

namespace Calmevel.Tests;

public class StoreTests
{
    const string A = "vless://11111111-2222-3333-4444-555555555555@a.example.com:443#A";
    const string B = "trojan://pw@b.example.com:443#B";

    [Fact]
    public void ServersAreAddedManagedAndSeenByTheNextStart()
    {
        using var dir = new TempDir();
        var store = new ServerStore(dir.File("servers.json"));
        var (added, invalid) = store.Add($"{A}\n{B}\nnot a link");
        Assert.Equal(2, added);
        Assert.Empty(invalid);
        Assert.Equal("A", store.Selected!.DisplayName);

        var b = store.Servers[1].Id;
        store.Rename(b, "  Bee  ");
        store.Rename(b, "   ");
        store.Select(b);
        store.SetOrder([b, store.Servers[0].Id]);

        var reloaded = new ServerStore(dir.File("servers.json"));
        Assert.Equal(["Bee", "A"], reloaded.Servers.Select(s => s.DisplayName));
        Assert.Equal((b, B), (reloaded.Selected!.Id, reloaded.Selected.Stored.Url));

        // Pasting a known link adds nothing and selects it; removing the selected one falls back.
        Assert.Equal(0, reloaded.Add(A).Added);
        Assert.Equal("A", reloaded.Selected!.DisplayName);
        reloaded.Remove(reloaded.Selected.Id);
        Assert.Equal(b, reloaded.Selected!.Id);
        reloaded.Move(0, 5);
        Assert.Single(new ServerStore(dir.File("servers.json")).Servers);
    }

    [Fact]
    public void RulesOfEveryKindAndTheRestTargetLoadBackTheSame()
    {
        using var dir = new TempDir();
        var store = new RoutingStore(dir.File("routing.json"));
        RoutingRule[] rules =
        [
            new() { Id = "1", Name = "lists", Match = new RuleMatch.Lists(["iran", "ads"]), Target = RuleTarget.Direct },
            new() { Id = "2", Name = "domains", Match = new RuleMatch.Domain(DomainMode.Regex, ["^a"]), Target = RuleTarget.Block },
            new() { Id = "3", Name = "ips", Match = new RuleMatch.Ip(["10.0.0.0/8"]), Target = new RuleTarget.Server("srv") },
            new() { Id = "4", Name = "selected", Match = new RuleMatch.Ip(["1.1.1.1"]), Target = RuleTarget.Selected },
        ];
        foreach (var rule in rules) store.Save(rule);
        store.SetEnabled("2", false);
        store.Move(3, 0);
        store.SetRestTarget(new RuleTarget.Server("srv"));
        store.SetKillSwitch(true);

        var loaded = new RoutingStore(dir.File("routing.json"));
        Assert.Equal(["4", "1", "2", "3"], loaded.Rules.Select(r => r.Id));
        Assert.Equal([RuleTarget.Selected, RuleTarget.Direct, RuleTarget.Block, new RuleTarget.Server("srv")], loaded.Rules.Select(r => r.Target));
        Assert.Equal(new RuleTarget.Server("srv"), loaded.Settings.RestTarget);
        Assert.True(loaded.Settings.KillSwitch);
        Assert.False(loaded.Rules[2].Enabled);
        var domain = Assert.IsType<RuleMatch.Domain>(loaded.Rules[2].Match);
        Assert.Equal((DomainMode.Regex, "^a"), (domain.Mode, domain.Values[0]));
        Assert.Equal(["iran", "ads"], Assert.IsType<RuleMatch.Lists>(loaded.Rules[1].Match).ListIds);
        Assert.Equal("10.0.0.0/8", Assert.IsType<RuleMatch.Ip>(loaded.Rules[3].Match).Values[0]);

        // The selected server as rest target is stored as no target; removing a rule sticks.
        loaded.SetRestTarget(RuleTarget.Selected);
        loaded.Remove("1");
        var again = new RoutingStore(dir.File("routing.json"));
        Assert.Null(again.Settings.RestTarget);
        Assert.Equal(3, again.Rules.Count);
    }

    [Fact]
    public async Task RuleFilesDownloadTryTheNextAddressAndRefuseEmptyBodies()
    {
        var big = new byte[4096];
        using var server = new LocalHttp(path =>
            path.Contains("Iran") && path.Contains("/releases/") ? (404, [])     // first Iran address fails
            : path.Contains("Loyalsoldier") && path.Contains("/releases/") ? (0, [])   // first China address times out
            : path.Contains("russia") ? (200, new byte[10])                      // too small everywhere
            : (200, big));
        using var dir = new TempDir();
        var store = new RuleFileStore(dir.Path, new HttpClient(new ToLocal(server.Port)) { Timeout = TimeSpan.FromSeconds(2) });
        var iranSite = RuleFiles.Get(RuleFileId.IrSite).FileName;
        var chinaIp = RuleFiles.Get(RuleFileId.CnIp).FileName;
        var russiaIp = RuleFiles.Get(RuleFileId.RuIp).FileName;

        Assert.Equal([iranSite, chinaIp], store.Missing([iranSite, chinaIp]));
        await store.DownloadAsync([iranSite, chinaIp, "unknown.dat"]);
        Assert.Equal(4096, store.Files[iranSite].Size);
        Assert.Equal(4096, store.Files[chinaIp].Size);
        Assert.Contains(server.Paths, p => p.StartsWith("/gh/Chocolate4U/Iran-v2ray-rules@release/"));
        Assert.Contains(server.Paths, p => p.StartsWith("/gh/Loyalsoldier/v2ray-rules-dat@release/"));

        var error = await Assert.ThrowsAsync<ParseError>(() => store.DownloadAsync([russiaIp]));
        Assert.Contains("empty file", error.Message);
        Assert.False(store.Files.ContainsKey(russiaIp));
        Assert.Empty(store.Downloading);
        Assert.Equal([iranSite], Directory.GetFiles(dir.Path).Select(Path.GetFileName).Where(n => n == iranSite));
    }

    [Fact]
    public void ListsNameTheirFilesOnce()
    {
        Assert.Equal([RuleFileId.IrSite, RuleFileId.IrIp], RuleList.FilesFor(["iran", "malware", "nope"]));
        Assert.All(RuleList.All.SelectMany(l => l.Domains.Concat(l.Ips)), t => Assert.NotNull(RuleFiles.ByFileName(RuleFiles.Get(t.File).FileName)));
        Assert.Equal(RuleList.All.Count, RuleList.All.Select(l => l.Id).Distinct().Count());
    }
}
