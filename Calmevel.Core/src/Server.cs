using System.Text.Json.Serialization;
using Calmevel.Core.Config;

namespace Calmevel.Core;

/// In-memory merge of StoredServer + ParsedServer for rendering and routing.
public sealed record Server(StoredServer Stored, ParsedServer Parsed)
{
    public string Id => Stored.Id;

    /// <summary>
    /// Names with only a flag emoji keep the full name, because SplitLeadingFlag returns the
    /// original when nothing follows the flag.
    /// </summary>
    public string DisplayName => Flags.SplitLeadingFlag(Stored.Name).rest; // strip baked-in emoji flag

    /// Lowercase country code: resolved exit country wins over the flag baked into the name.
    public string? CountryCode => Stored.ExitCountry?.ToLowerInvariant()
        ?? (Flags.SplitLeadingFlag(Stored.Name).emoji is { } emoji ? Flags.CodeFromEmoji(emoji) : null)
        ?? Stored.Country?.ToLowerInvariant();

    /// <summary>
    /// Falls back to the globe emoji when no code resolves or the code is not two ASCII letters,
    /// for example "gb-eng".
    /// </summary>
    public string Flag => Flags.Emoji(CountryCode) ?? "🌐";
}

public sealed record RouteExits
{
    [JsonPropertyName("primary")]
    public string? Primary { get; init; }

    [JsonPropertyName("exits")]
    public Dictionary<string, Exit> Exits { get; init; } = new();

    /// The exit record for the "primary" route (null if none set or not present in Exits).
    [JsonIgnore]
    public Exit? PrimaryExit => Primary is not null && Exits.TryGetValue(Primary, out var e) ? e : null;

    public sealed record Exit
    {
        [JsonPropertyName("country")]
        public string? Country { get; init; }

        [JsonPropertyName("ip")]
        public string? Ip { get; init; }

        /// <summary>
        /// Set when resolving this exit failed, with Country and Ip possibly left null.
        /// </summary>
        [JsonPropertyName("error")]
        public string? Error { get; init; }   // resolution failure
    }
}
