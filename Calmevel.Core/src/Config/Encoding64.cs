using System.Text;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

public sealed class ParseError(string message) : Exception(message);

/// <summary>
/// Base64 and URI component helpers.
/// </summary>
public static class Encoding64
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    public static byte[]? Base64ToBytes(string input)
    {
        // Accepts both standard and URL-safe alphabets, with padding optional.
        var s = input.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=');
        // A length of 1 mod 4 leaves only 6 bits, which is never a whole byte. For example, "QQ"
        // (2 chars, 12 bits) gives one byte and "QUI" (3 chars, 18 bits) gives two.
        if (s.Length == 0 || s.Length % 4 == 1)
            return null;
        var bytes = new List<byte>(s.Length * 3 / 4);
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var ch in s)
        {
            var v = Alphabet.IndexOf(ch);
            if (v < 0)
                return null;
            // Masking to 24 bits keeps the shift from overflowing. Never more than 13 unconsumed
            // bits are held.
            buffer = ((buffer << 6) | v) & 0xFFFFFF;
            bitsLeft += 6;
            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                // Leftover bits under 8 at the end are padding and are dropped.
                bytes.Add((byte)((buffer >> bitsLeft) & 0xFF));
            }
        }
        return bytes.ToArray();
    }

    /// <summary>Text decoded as UTF-8. Null if not encoded or not valid UTF-8.</summary>
    public static string? DecodeBase64Text(string input)
    {
        var bytes = Base64ToBytes(input);
        if (bytes is null)
            return null;
        try
        {
            // throwOnInvalidBytes makes bad UTF-8 raise an error rather than produce replacement
            // characters, so non-text input yields null.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>Percent-decodes the value; it is left as-is if it holds a % that does not start an escape, or if it cannot be decoded.</summary>
    public static string SafeDecode(string value)
    {
        try
        {
            // A stray % such as "100%" would make the unescape call misread or reject the text, so
            // such input is kept verbatim.
            if (Regex.IsMatch(value, @"%(?![0-9a-fA-F]{2})"))
                return value;
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>SafeDecode that also honors the `+` meaning a space in form decoding.</summary>
    public static string DecodeQueryValue(string value) => SafeDecode(value.Replace('+', ' '));

    /// <summary>
    /// JavaScript encodeURIComponent equivalent: unreserved characters A-Z a-z 0-9 - _ . ! ~
    /// * ' ( ) are kept and every other UTF-8 byte is escaped with uppercase hex.
    /// </summary>
    public static string EncodeUriComponent(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // This cast is only meaningful for b < 128. Multi-byte UTF-8 bytes always fall through
            // to escaping, so "é" becomes "%C3%A9".
            var ch = (char)b;
            if (b < 128 && (char.IsAsciiLetterOrDigit(ch) || "-_.!~*'()".Contains(ch)))
            {
                sb.Append(ch);
                continue;
            }
            sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}
