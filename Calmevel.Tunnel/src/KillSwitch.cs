using System.Text.RegularExpressions;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>
/// Blocks all traffic but the engine's own and what goes through the tunnel, with Windows Firewall:
/// the outbound default of every profile becomes block, and allow rules let the engine and the
/// tunnel's address out. The policies it replaced are kept on disk, which is also how a helper
/// started later knows the switch is in force.
/// </summary>
internal static class KillSwitch {
    private const string RuleName = "Calmevel kill switch";
    private static readonly string[] Profiles = ["domain", "private", "public"];

    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel", "killswitch.txt");

    public static bool Active => File.Exists(StatePath);

    public static async Task EnableAsync(string xrayPath, CancellationToken ct) {
        if (!Active) {
            // One "...Inbound,...Outbound" pair per profile, in netsh's order: domain, private, public.
            var (_, output) = await Sys.RunAsync("netsh", "advfirewall show allprofiles firewallpolicy");
            var policies = Regex.Matches(output, @"\w+Inbound\w*,\w+Outbound", RegexOptions.IgnoreCase).Select(m => m.Value).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllLines(StatePath, policies.Count == Profiles.Length ? policies : Profiles.Select(_ => "BlockInbound,AllowOutbound"));
        }
        await Sys.RunAsync("netsh", $"advfirewall firewall delete rule name=\"{RuleName}\"");
        string[] allowed = [
            $"program=\"{xrayPath}\"",
            $"localip={TunnelPlanner.TunAddress}/24",
            "protocol=udp localport=68 remoteport=67",
        ];
        foreach (var rule in allowed) {
            ct.ThrowIfCancellationRequested();
            var (code, output) = await Sys.RunAsync("netsh", $"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow {rule}");
            if (code != 0)
                throw new InvalidOperationException("Couldn’t turn on the kill switch: " + output.Trim());
        }
        var saved = File.ReadAllLines(StatePath);
        for (var i = 0; i < Profiles.Length; i++)
            await Sys.RunAsync("netsh", $"advfirewall set {Profiles[i]}profile firewallpolicy {saved[i].Split(',')[0]},blockoutbound");
        Log.Write("kill switch on");
    }

    public static async Task DisableAsync() {
        if (Active) {
            var saved = File.ReadAllLines(StatePath);
            for (var i = 0; i < Profiles.Length && i < saved.Length; i++)
                await Sys.RunAsync("netsh", $"advfirewall set {Profiles[i]}profile firewallpolicy {saved[i]}");
            await Sys.RunAsync("netsh", $"advfirewall firewall delete rule name=\"{RuleName}\"");
            try { File.Delete(StatePath); } catch { }
            Log.Write("kill switch off");
        }
    }
}
