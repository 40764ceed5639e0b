using Microsoft.Win32;

namespace Calmevel.App.Services;

/// <summary>Start at login, through the user's Run key; the start passes --background, so the app
/// stays in the tray.</summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Calmevel";

    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static Task<bool> IsEnabledAsync()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return Task.FromResult(key?.GetValue(ValueName) is string command
            && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase));
    }

    /// <returns>null when done, otherwise what went wrong.</returns>
    public static Task<string?> SetAsync(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
            return Task.FromResult<string?>(null);
        }
        catch (Exception e)
        {
            return Task.FromResult<string?>("Couldn’t change starting with Windows: " + e.Message);
        }
    }
}
