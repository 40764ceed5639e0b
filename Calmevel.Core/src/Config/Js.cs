using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

/// <summary>
/// Small string, regex and JSON helpers shared by the parsers, the config builders and the app.
/// </summary>
public static class Js
{
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions Pretty = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    /// <summary>Comments and trailing commas, as Xray reads its config files.</summary>
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static bool Test(string input, string pattern, RegexOptions options = RegexOptions.None) =>
        Regex.IsMatch(input, pattern, options);

    /// <summary>The first match's groups, [0] being the whole match; null when nothing matches,
    /// and a null entry for a group that took no part.</summary>
    public static string?[]? Exec(string input, string pattern, RegexOptions options = RegexOptions.None)
    {
        var m = Regex.Match(input, pattern, options);
        return m.Success ? m.Groups.Cast<Group>().Select(g => g.Success ? g.Value : null).ToArray() : null;
    }

    /// <summary>Splits on \r\n, \n or \r.</summary>
    public static string[] Lines(string text) => text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);

    public static JsonArray ToArray(IEnumerable<string> values) =>
        new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    public static JsonObject CloneObject(JsonObject o) => (JsonObject)o.DeepClone();

    /// <summary>Throws on text that isn't JSON, and on a literal null.</summary>
    public static JsonNode ParseJson(string text) =>
        JsonNode.Parse(text, documentOptions: Lenient) ?? throw new JsonException("The JSON is null");

    public static JsonNode? ParseJsonOrNull(string text)
    {
        try { return JsonNode.Parse(text, documentOptions: Lenient); }
        catch (JsonException) { return null; }
    }

    public static string JsonString(JsonNode node, bool pretty) => node.ToJsonString(pretty ? Pretty : Compact);

    /// <summary>null for null or "", the text otherwise.</summary>
    public static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>The number the text spells, or null.</summary>
    public static double? Number(string? s) =>
        double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}
