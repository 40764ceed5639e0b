using System.Text.Json.Serialization;

namespace Calmevel.Core.Tunnel;

/// <summary>Helper state as returned over the named pipe</summary>
public sealed record HelperStatus
{
    /// <summary>
    /// Enum written in camelCase; unknown casing is still accepted when reading.
    /// </summary>
    [JsonPropertyName("state")]
    public TunnelState State { get; init; }

    /// <summary>
    /// Null when the helper does not send it.
    /// </summary>
    [JsonPropertyName("connectedAt")]
    public DateTimeOffset? ConnectedAt { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>Live exit IPs, newest last. Null outside Connected.</summary>
    [JsonPropertyName("exits")]
    public RouteExits? Exits { get; init; }

    /// <summary>True when the kill switch is holding the internet drops.</summary>
    [JsonPropertyName("blocking")]
    public bool Blocking { get; init; }

    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>True while a tunnel exists or is being built.</summary>
    [JsonIgnore]
    public bool IsActive => State is TunnelState.Connected
        or TunnelState.Connecting or TunnelState.Reconnecting;
}
