using System.Text.Json.Serialization;

namespace Calmevel.Core.Tunnel;

/// <summary>
/// The wire format the non-elevated app speaks to <c>calmevel-vpn.exe</c> — which is why these
/// names still say "helper": the process runs elevated in the background, the app it serves is
/// the window. Both ends link this assembly, so the payload can grow (new fields with
/// defaults) without a compatibility dance.
/// </summary>
public sealed record HelperRequest
{
    /// <summary>"status", "start", "stop", or "shutdown".</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "status";

    /// <summary>A complete Xray JSON configuration.</summary>
    [JsonPropertyName("config")]
    public string? Config { get; init; }

    /// <summary>Directory holding the live routing rule sets, read while connected.</summary>
    [JsonPropertyName("rulesDir")]
    public string? RulesDir { get; init; }

    /// <summary>True to block all internet access if the VPN drops unexpectedly.</summary>
    [JsonPropertyName("killSwitch")]
    public bool KillSwitch { get; init; }

    /// <summary>True to enable verbose Xray logging.</summary>
    [JsonPropertyName("verbose")]
    public bool Verbose { get; init; }

    /// <summary>Local proxy port sharing the same tunnel, or null to not publish one.</summary>
    [JsonPropertyName("localProxyPort")]
    public int? LocalProxyPort { get; init; }
}
