using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>The <c>--diagnose</c> report for support: written to a file that is then opened, and to
/// the console when there is one.</summary>
internal static class Diagnose {
    public static int Run() {
        var report = new StringBuilder();
        void Line(string name, object? value) => report.AppendLine($"{name,-22} {value}");

        Line("Helper version", TunnelHost.Version);
        Line("Windows", $"{Environment.OSVersion.Version} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        Line("Engine folder", TunnelController.EngineDir);
        Line("xray.exe", File.Exists(TunnelController.XrayPath) ? "present" : "MISSING");
        Line("wintun.dll", File.Exists(Path.Combine(TunnelController.EngineDir, "wintun.dll")) ? "present" : "MISSING");
        string service;
        try {
            using var controller = new ServiceController("CalmevelHelper");
            service = controller.Status.ToString();
        } catch (Exception) {
            service = "not installed";
        }
        Line("Service", service);
        var network = new NetworkSetup();
        Line("Physical adapter", network.FindPhysical() ? network.Physical.Name : "none with a default gateway");
        Line("Tunnel adapter", NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == TunnelPlanner.TunName) ? "present" : "none");
        Line("Kill switch", KillSwitch.Active ? "ON (blocking)" : "off");

        var text = report.ToString();
        Console.Write(text);
        try {
            var path = Path.Combine(Path.GetTempPath(), "calmevel-diagnose.txt");
            File.WriteAllText(path, text);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Exception) {
            // The console copy is all there is then.
        }
        return 0;
    }
}
