/*
 * Holds the named pipe's name and the JSON settings for its line-by-line messages: null properties
 * are left out, enums travel as camelCase strings with numbers still accepted, and property names
 * match case-insensitively.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Calmevel.Core.Tunnel;

/// <summary>Request/response over the pipe: one JSON object per line</summary>
public static class HelperPipe
{
    public const string PipeName = "calmevel-helper-service";

    public static readonly JsonSerializerOptions Options = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        PropertyNameCaseInsensitive = true,
    };
}
