using System.Text.Json.Serialization;

namespace Calmevel.App.Services;

/// <summary>The window's settings, as saved in settings.json; the defaults are a new user's.</summary>
public sealed record AppSettings
{
    /// <summary>"light", "dark", or anything else for the system's.</summary>
    [JsonPropertyName("theme")]
    public string Theme { get; init; } = "system";

    [JsonPropertyName("closeToTray")]
    public bool CloseToTray { get; init; } = true;

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; init; }

    [JsonPropertyName("autoConnect")]
    public bool AutoConnect { get; init; }

    [JsonPropertyName("verboseLog")]
    public bool VerboseLog { get; init; }

    [JsonPropertyName("localProxy")]
    public bool LocalProxy { get; init; }

    [JsonPropertyName("localProxyPort")]
    public int LocalProxyPort { get; init; } = 10808;

    [JsonPropertyName("checkForUpdates")]
    public bool CheckForUpdates { get; init; } = true;
}
