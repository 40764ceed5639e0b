namespace Calmevel.Tunnel;

/// <summary>Command-line entry points of the helper: run as the Windows service, install or remove it,
/// restore the network, or run diagnostics.</summary>
public static class TunnelHost {
    /// <summary>
    /// ToString(3) gives major.minor.build, for example 1.4.2; "0" when the assembly has no
    /// version.
    /// </summary>
    public static string Version => typeof(TunnelHost).Assembly.GetName().Version?.ToString(3) ?? "0";

    // True when a command was handled (so the program ends without starting anything else).
    public static bool TryRun(string[] args, out int exitCode) {
        exitCode = 0;
        // Flags are checked in this order and the first match wins; ServiceBase.Run blocks until
        // the service stops.
        if (args.Contains("--service")) {
            System.ServiceProcess.ServiceBase.Run(new CalmevelService());
            return true;
        }
        if (args.Contains("--install")) {
            exitCode = ServiceInstaller.InstallAsync().GetAwaiter().GetResult();
            return true;
        }
        if (args.Contains("--uninstall")) {
            exitCode = ServiceInstaller.UninstallAsync().GetAwaiter().GetResult();
            return true;
        }
        if (args.Contains("--restore")) {
            // Give the network back if the tunnel service is gone (crash, uninstall).
            TunnelController.RecoverAsync().GetAwaiter().GetResult();
            return true;
        }
        if (args.Contains("--diagnose")) {
            exitCode = Diagnose.Run();
            return true;
        }
        // False means no helper flag was given and the caller goes on with its normal start.
        return false;
    }
}
