using System.Runtime.InteropServices;

namespace Calmevel.App.Services;

/// <summary>Where the window keeps its files, and where the helper writes the ones it shows.</summary>
public static class AppPaths
{
    /// <summary>The user's own app data folder: settings, servers, rules.</summary>
    public static string Data { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calmevel");

    public static string SettingsFile => Path.Combine(Data, "settings.json");
    public static string ServersFile => Path.Combine(Data, "servers.json");
    public static string RoutingFile => Path.Combine(Data, "routing.json");
    public static string RulesDir => Path.Combine(Data, "rules");

    /// <summary>The helper's folder under ProgramData, where its log and Xray's access log go.</summary>
    private static string Helper =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel");

    public static string XrayAccessLog => Path.Combine(Helper, "xray-access.log");
    public static string HelperLog => Path.Combine(Helper, "helper.log");

    /// <summary>True when running from an MSIX package (then the package installs the service).</summary>
    public static bool IsPackaged { get; } = HasPackage();

    private static bool HasPackage()
    {
        var length = 0;
        // APPMODEL_ERROR_NO_PACKAGE (15700) means the process has no package identity.
        return GetCurrentPackageFullName(ref length, null) != 15700;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);
}
