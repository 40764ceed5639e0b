using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Calmevel.Core;

/// One shared JSON options instance for all persisted files.
public static class Json
{
    /// <summary>
    /// Nulls are omitted on write, so optional fields like exitCountry disappear instead of being
    /// written as null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),  // plain reflection-based resolver
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
