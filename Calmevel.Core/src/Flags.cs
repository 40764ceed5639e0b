using System.Text;

namespace Calmevel.Core;

/// Leading-emoji flag helpers shared across all targets. Pure strings — no state.
public static class Flags
{
    /// National-flag emoji for a 2-letter country code, or null for anything else (e.g. "gb-eng").
    public static string? Emoji(string? code)
    {
        if (code is null || code.Length != 2 || !code.All(char.IsAsciiLetter)) return null;
        // Each letter maps to a regional indicator, 0x1F1E6 plus its offset from 'A'; "us" gives
        // U+1F1FA U+1F1F8.
        return string.Concat(code.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + (c - 'A'))));
    }

    /// Inverse of <see cref="Emoji"/>: exactly two regional-indicator runes (a 2-letter
    /// flag emoji) -> lowercase ISO code, else null.
    public static string? CodeFromEmoji(string flag)
    {
        var runes = flag.EnumerateRunes().ToList();
        // Two runes are assumed to be regional indicators; other runes give characters outside a
        // to z.
        if (runes.Count != 2) return null;
        return string.Concat(runes.Select(r => (char)('a' + (r.Value - 0x1F1E6))));
    }

    public static (string? emoji, string rest) SplitLeadingFlag(string name)
    {
        static bool Regional(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;
        var head = name.EnumerateRunes().Take(2).ToList();
        // Both of the first two runes must be regional indicators, so a single indicator or other
        // emoji leaves the name unsplit.
        if (head.Count != 2 || !head.All(Regional)) return (null, name);
        var a = string.Concat(head.Select(r => r.ToString()));
        // Slicing by UTF-16 length of the flag, 4 chars for two surrogate pairs, not by rune
        // count.
        var rest = name[a.Length..].Trim();
        return (a, rest.Length == 0 ? name : rest);
    }
}
