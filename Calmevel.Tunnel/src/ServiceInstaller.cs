/*
 * Registers, reconfigures or removes the helper's Windows service by running sc.exe commands in
 * sequence and reading their exit codes and output. Both public methods require the caller to be
 * an administrator and return 5 otherwise. Install stops and reconfigures an existing service or
 * creates a new one, then sets its description, restart-on-failure actions and access rules before
 * starting it. Uninstall stops and deletes the service, then restores whatever network state the
 * tunnel may have left.
 */
using System.Security.Principal;
using System.ServiceProcess;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>Installs and removes the Windows service that runs the tunnel, straight through sc.exe.</summary>
internal static class ServiceInstaller {
    /// <summary>Anyone may start, stop and query it; only Administrators and SYSTEM may change or remove it.</summary>
    private const string Sddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPLOCRRC;;;AU)";

    public static async Task<int> InstallAsync() {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            Console.Error.WriteLine("Run as administrator.");
            return 5;
        }
        // The path is quoted twice: the escaped inner quotes keep a path with spaces intact in the
        // service command line, and the outer quotes make sc.exe read the path plus --service as
        // one binPath value.
        var binPath = $"\"\\\"{Environment.ProcessPath}\\\" --service\"";

        var existing = await Sys.RunAsync("sc.exe", "query CalmevelHelper");
        // A zero exit from query means the service exists, so it is stopped and reconfigured in
        // place instead of created.
        if (existing.Code == 0) {
            await Sys.RunAsync("sc.exe", "stop CalmevelHelper");
            await WaitStoppedAsync();
            await Sys.RunAsync("sc.exe", $"config CalmevelHelper binPath= {binPath} start= auto obj= LocalSystem");
        } else {
            var (code, output) = await Sys.RunAsync("sc.exe", $"create CalmevelHelper binPath= {binPath} start= auto obj= LocalSystem DisplayName= \"Calmevel tunnel service\"");
            if (code != 0) {
                Log.Write("install failed: " + output);
                Console.Error.WriteLine(output);
                return code;
            }
        }
        await Sys.RunAsync("sc.exe", "description CalmevelHelper \"Creates the VPN adapter, routes and firewall rules for Calmevel. Installed once so Calmevel needs no administrator prompt to connect.\"");
        await Sys.RunAsync("sc.exe", "failure CalmevelHelper reset= 86400 actions= restart/5000/restart/5000/none/0");
        await Sys.RunAsync("sc.exe", $"sdset CalmevelHelper {Sddl}");

        var started = await Sys.RunAsync("sc.exe", "start CalmevelHelper");
        Log.Write($"service installed (start: {started.Code})");
        // Two start codes count as success; any other nonzero code becomes the process exit code.
        return started.Code is 0 or 1056 ? 0 : started.Code;
    }

    public static async Task<int> UninstallAsync() {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            return 5;
        }
        await Sys.RunAsync("sc.exe", "stop CalmevelHelper");
        await WaitStoppedAsync();
        var (code, _) = await Sys.RunAsync("sc.exe", "delete CalmevelHelper");
        await TunnelController.RecoverAsync();
        Log.Write("service removed");
        return code is 0 or 1060 ? 0 : code;
    }

    /// <summary>Returns once the service has stopped or no longer exists, giving up after about 15 seconds.</summary>
    private static async Task WaitStoppedAsync() {
        for (var i = 0; i < 30; i++) {
            var query = await Sys.RunAsync("sc.exe", "query CalmevelHelper");
            // If neither text appears within 30 polls, the method returns anyway and the caller's
            // next sc.exe step runs regardless.
            if (query.Output.Contains("STOPPED") || query.Output.Contains("1060")) {
                return;
            }
            await Task.Delay(500);
        }
    }
}
