using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Calmevel.Core.Config;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>The network around one tunnel: the physical adapter the engine dials out of, the tunnel
/// adapter's address and DNS, and the routes that send traffic into the tunnel while each server's
/// own address stays on the physical gateway. Everything goes through netsh.</summary>
internal sealed class NetworkSetup {
    /// <summary>The routes this run added, as netsh names them, kept on disk too so that a crashed
    /// run's can be found again.</summary>
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel", "routes.txt");

    private readonly List<string> _routes = new();
    private string _gateway = "";
    private int _index;

    /// <summary>The adapter that is up, not the tunnel's, with an IPv4 default gateway.</summary>
    public NetworkInterface Physical { get; private set; } = null!;

    public bool FindPhysical() {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.Name == TunnelPlanner.TunName
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            var properties = adapter.GetIPProperties();
            var gateway = properties.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is null)
                continue;
            Physical = adapter;
            _gateway = gateway.ToString();
            _index = properties.GetIPv4Properties().Index;
            return true;
        }
        return false;
    }

    /// <summary>Once the engine's adapter is up: its address and DNS, each server pinned to the
    /// physical gateway, and the default route (as two halves, so the physical one stays) through
    /// the tunnel.</summary>
    public async Task ConfigureAsync(IReadOnlyList<string> serverIps, CancellationToken ct) {
        var tun = $"name=\"{TunnelPlanner.TunName}\"";
        await NetshAsync($"interface ipv4 set address {tun} static {TunnelPlanner.TunAddress} 255.255.255.0");
        await NetshAsync($"interface ipv4 set dnsservers {tun} static {TunnelDns.Servers[0]} primary validate=no");
        foreach (var server in TunnelDns.Servers.Skip(1))
            await NetshAsync($"interface ipv4 add dnsservers {tun} {server} validate=no");

        foreach (var ip in serverIps) {
            ct.ThrowIfCancellationRequested();
            await AddRouteAsync($"prefix={ip}/32 interface={_index} nexthop={_gateway}");
        }
        foreach (var half in new[] { "0.0.0.0/1", "128.0.0.0/1" })
            await AddRouteAsync($"prefix={half} interface=\"{TunnelPlanner.TunName}\" nexthop={TunnelPlanner.TunGateway}");
    }

    /// <summary>Removes exactly the routes this run added.</summary>
    public async Task TeardownAsync() {
        await DeleteRoutesAsync(_routes);
        _routes.Clear();
        try { File.Delete(StatePath); } catch { }
    }

    /// <summary>What a crashed run left: its routes, and a tunnel adapter with no engine behind it.</summary>
    public static async Task CleanLeftoversAsync() {
        if (File.Exists(StatePath)) {
            await DeleteRoutesAsync(File.ReadAllLines(StatePath).Where(l => l.Length > 0).ToList());
            try { File.Delete(StatePath); } catch { }
        }
        if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == TunnelPlanner.TunName)) {
            Log.Write("removing a leftover tunnel adapter");
            await Sys.RunAsync("powershell.exe", "-NoProfile -NonInteractive -Command \"Get-NetAdapter -IncludeHidden -Name '"
                + TunnelPlanner.TunName + "' | ForEach-Object { pnputil /remove-device $_.PnpDeviceID }\"");
        }
    }

    /// <summary>The engine's adapter once it is up, or null after the timeout.</summary>
    public static async Task<NetworkInterface?> WaitForTun(CancellationToken ct, TimeSpan timeout) {
        var until = DateTime.UtcNow + timeout;
        while (true) {
            var tun = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == TunnelPlanner.TunName && n.OperationalStatus == OperationalStatus.Up);
            if (tun is not null || DateTime.UtcNow >= until)
                return tun;
            await Task.Delay(300, ct);
        }
    }

    private async Task AddRouteAsync(string route) {
        var (code, output) = await Sys.RunAsync("netsh", $"interface ipv4 add route {route} metric=1 store=active");
        if (code != 0)
            throw new InvalidOperationException("Couldn’t set up the tunnel’s routes: " + output.Trim());
        _routes.Add(route);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllLines(StatePath, _routes);
    }

    private static async Task DeleteRoutesAsync(IEnumerable<string> routes) {
        foreach (var route in routes.Reverse())
            await Sys.RunAsync("netsh", $"interface ipv4 delete route {route} store=active");
    }

    private static async Task NetshAsync(string arguments) {
        var (code, output) = await Sys.RunAsync("netsh", arguments);
        if (code != 0)
            throw new InvalidOperationException("Couldn’t set up the tunnel adapter: " + output.Trim());
    }
}
