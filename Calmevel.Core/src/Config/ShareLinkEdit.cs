using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calmevel.Core.Config;

// =====================================================================
//  The two TLS options a client can add to a profile's link: pin the name
//  the certificate is checked against, and send custom headers on the
//  handshake. Kept here rather than in the UI so the encoding — query keys
//  of the link — has exactly one implementation, and so it can be tested
//  against a link without a window in the way.
// =====================================================================

/// <summary>
/// Reads and writes the two TLS keys in something this build understands how
/// to edit — a vless:// or trojan:// link, or a vmess:// link with a user part.
/// Anything else comes back not supported rather than guessed at.
/// </summary>
public static class ShareLinkEdit
{
    static readonly Regex DnsName     = new(@"^[A-Za-z0-9*_]([A-Za-z0-9*_.-]*[A-Za-z0-9_])?$", RegexOptions.Compiled);
    static readonly Regex HeaderToken = new(@"^[!#$%&'*+\-.^_`|~0-9A-Za-z]+$",                 RegexOptions.Compiled);

    public static bool Supports(string link)
    {
        string trimmed = link.Trim();
        var match = Regex.Match(trimmed, @"^([a-z][a-z0-9+.-]*)://", RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        string scheme = match.Groups[1].Value.ToLowerInvariant();
        // Other protocols either carry TLS settings in a shape this build does
        // not edit (streamSettings of a JSON outbound), or have no TLS at all.
        return scheme is "vless" or "trojan" || (scheme == "vmess" && trimmed.Split('#')[0].Contains('@'));
    }

    /// <summary>The link's current values, percent-decoded for display.</summary>
    public static LinkAdvanced Read(string link)
    {
        string vcn  = "";
        var headers = new List<KeyValuePair<string, string>>();

        foreach (string pair in Pairs(link))
        {
            string key = KeyOf(pair);
            // When a key repeats, the last vcn wins and headers from every headers pair are
            // appended.
            if (key == "vcn")
            {
                vcn = Encoding64.DecodeQueryValue(ValueOf(pair)).Trim();
            }
            else if (key == "headers")
            {
                // A percent-decoded JSON object, which is what Xray writes.
                if (Js.ParseJsonOrNull(Encoding64.DecodeQueryValue(ValueOf(pair))) is JsonObject obj)
                    foreach (var (name, v) in obj)
                        if (v is JsonValue jv)
                            headers.Add(new KeyValuePair<string, string>(
                                name, jv.TryGetValue<string>(out var s) ? s : jv.ToString()));
            }
        }

        return new LinkAdvanced(vcn, headers);
    }

    public static string Apply(string link, string verifyCertAs, IEnumerable<KeyValuePair<string, string>> headers)
    {
        string trimmed = link.Trim();
        // The fragment is split off first so a "?" inside the name is not taken as the query
        // start.
        int hash       = trimmed.IndexOf('#');
        string fragment = hash < 0 ? "" : trimmed[hash..];
        string body     = hash < 0 ? trimmed : trimmed[..hash];

        int q         = body.IndexOf('?');
        string before = q < 0 ? body : body[..q];
        string query  = q < 0 ? "" : body[(q + 1)..];

        // Both keys are dropped before re-adding, so clearing a field removes it and repeated
        // edits never duplicate it.
        var pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                         .Where(p => KeyOf(p) is not ("vcn" or "headers"))
                         .ToList();

        string vcn = (verifyCertAs ?? "").Trim();
        // An empty or blank name writes no vcn key at all.
        if (vcn.Length > 0)
            pairs.Add("vcn=" + Encoding64.EncodeUriComponent(vcn));

        var kept = headers.ToList();
        if (kept.Count > 0)
        {
            var obj = new JsonObject();
            // Later duplicates of a name overwrite earlier ones, since JsonObject keys are unique
            // (case-sensitive).
            foreach (var (name, value) in kept) obj[name] = value;
            pairs.Add("headers=" + Encoding64.EncodeUriComponent(obj.ToJsonString()));
        }

        return before + (pairs.Count > 0 ? "?" + string.Join('&', pairs) : "") + fragment;
    }

    /// <summary>
    /// null when it is empty (the option is optional) or is a name a
    /// certificate could be checked against; otherwise the reason given to
    /// the user.
    /// </summary>
    public static string? ValidateVerifyCertAs(string? value)
    {
        string trimmed = value?.Trim() ?? "";
        // Letters, digits, "*", "_", "." and "-"; must not start or end with "." or "-", so
        // "*.example.com" passes and "example.com." fails.
        if (trimmed.Length != 0 && !DnsName.IsMatch(trimmed))
            return "Enter a single domain name, like example.com.";
        return null;
    }

    /// <summary>
    /// Name/value pairs from the header field's own lines, which is how it is
    /// edited and how Xray's JSON writes the same thing. A blank line is
    /// ignored; anything else without a name is the returned error.
    /// </summary>
    public static (List<KeyValuePair<string, string>> Headers, string? Error) ParseHeaderLines(string? text)
    {
        var headers = new List<KeyValuePair<string, string>>();
        int number  = 0;

        foreach (string hline in Js.Lines(text ?? ""))
        {
            // Numbering counts blank lines too, so error line numbers match the text the user
            // sees.
            number++;
            string line = hline.Trim();
            if (line.Length == 0) continue;

            int colon = line.IndexOf(':');
            // A leading colon (empty name) is an error as well; only the first colon splits, so
            // values may contain colons.
            if (colon <= 0)
                return (headers, $"Line {number}: write each header as  Name: value");

            string name  = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();

            // HTTP/1.x field names are tokens (RFC 9110, section 5.1); a space
            // or a percent would make the handshake's request line malformed.
            if (!HeaderToken.IsMatch(name))
                return (headers, $"Line {number}: “{name}” isn’t a valid header name.");

            // The outbound's own host setting supplies Host — writing it here
            // would describe a request Xray then, correctly, refuses.
            if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
                return (headers, $"Line {number}: the Host header comes from the server’s host setting; leave it out.");

            // Duplicate check ignores case, matching how HTTP compares field names.
            if (headers.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (headers, $"Line {number}: “{name}” is listed twice.");

            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        return (headers, null);
    }

    public static string FormatHeaderLines(IEnumerable<KeyValuePair<string, string>> headers) =>
        string.Join("\r\n", headers.Select(h => $"{h.Key}: {h.Value}"));

    // --------------------------------------------------------- link pairs

    static IEnumerable<string> Pairs(string link)
    {
        string trimmed = link.Trim();
        int hash = trimmed.IndexOf('#');
        if (hash >= 0) trimmed = trimmed[..hash];

        int q = trimmed.IndexOf('?');
        if (q < 0) return Enumerable.Empty<string>();
        return trimmed[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries);
    }

    static string KeyOf(string pair)   { int e = pair.IndexOf('='); return e < 0 ? pair : pair[..e]; }
    static string ValueOf(string pair) { int e = pair.IndexOf('='); return e < 0 ? "" : pair[(e + 1)..]; }
}

/// <summary>What ShareLinkEdit.Read found in a link.</summary>
public sealed record LinkAdvanced(string VerifyCertAs, IReadOnlyList<KeyValuePair<string, string>> Headers);
