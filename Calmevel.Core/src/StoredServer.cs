using System.Text.Json.Serialization;

namespace Calmevel.Core;

/// On-disk shape of one server subscription entry.
public sealed record StoredServer
{
    /// <summary>
    /// Defaults to empty rather than null, so entries written without an id, url or name still load
    /// as usable strings.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("country")]
    public string? Country { get; init; }   // a country CODE (e.g. "us"), not a name

    /// Country code of the resolved exit.
    /// When set it overrides Country for the displayed flag. Null = unknown / not yet resolved.
    [JsonPropertyName("exitCountry")]
    public string? ExitCountry { get; init; }
}
