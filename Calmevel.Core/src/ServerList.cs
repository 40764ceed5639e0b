/*
 * Two persisted records, a server list with its current selection and a routing rule set, whose
 * JSON key names are fixed by attributes.
 */
using System.Text.Json.Serialization;
using Calmevel.Core.Config;

namespace Calmevel.Core;

public sealed record ServerList
{
    [JsonPropertyName("servers")]
    public List<StoredServer> Servers { get; init; } = new();

    [JsonPropertyName("selectedId")]
    public string? SelectedId { get; init; }

    /// <summary>
    /// Stays 2 when the key is absent from the loaded JSON, because only keys present in the file
    /// overwrite this initializer.
    /// </summary>
    [JsonPropertyName("version")]
    public int? Version { get; init; } = 2;
}

public sealed record RoutingSettings
{
    [JsonPropertyName("rules")]
    public List<RoutingRule> Rules { get; init; } = new();

    [JsonPropertyName("killSwitch")]
    public bool KillSwitch { get; init; }

    [JsonPropertyName("restTarget")]
    public RuleTarget? RestTarget { get; init; }
}
