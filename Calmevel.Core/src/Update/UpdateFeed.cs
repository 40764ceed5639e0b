using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmevel.Core.Config;

namespace Calmevel.Core.Update;

/// <summary>
/// Reads, signs, and checks the auto-update feed — a small signed JSON document — and the
/// installer it points at.
///
/// The signature is what keeps a compromised dashboard's single DB write from becoming code
/// execution on every client: the updater refuses to run an installer whose signature doesn't
/// verify against the public key baked into the app. The payload and the canonical-version
/// rule below are therefore a contract with the dashboard's signing script — change one, change
/// both.
/// </summary>
public static class UpdateFeed
{
    /// <summary>Largest installer the updater will accept, so a hostile feed can't fill the disk.</summary>
    public const long MaxDownloadBytes = 300L * 1024 * 1024;

    /// <summary>Parses and validates a feed document received from the network.</summary>
    public static (UpdateManifest? Manifest, string? Error) Parse(string json)
    {
        JsonObject? obj;
        try
        {
            // Parse errors and non-object roots (an array, a bare string) both end up as null.
            obj = Js.ParseJsonOrNull(json) as JsonObject;
        }
        catch
        {
            obj = null;
        }

        if (obj is null)
            return (null, "The update information isn’t valid JSON.");

        var version = String(obj, "version");
        var url = String(obj, "url");
        var sha256 = String(obj, "sha256");
        var signature = String(obj, "signature");

        if (version is null || url is null)
            return (null, "The update information is missing the version or the download link.");
        if (sha256 is null || signature is null)
            return (null, "The update information isn’t signed.");
        if (TryParseVersion(version) is null)
            return (null, $"“{version}” isn’t a version number.");

        return (new UpdateManifest(version, url, sha256, signature, String(obj, "notes")), null);
    }

    /// <summary>
    /// Parses a version the way the dashboard writes one: an optional leading "v" and two to four
    /// decimal-digit parts of at most five digits each. The signed payload relies on this exact set.
    /// </summary>
    public static Version? TryParseVersion(string text)
    {
        var s = text?.Trim() ?? "";
        if (s.Length > 0 && (s[0] == 'V' || s[0] == 'v'))
            s = s[1..];

        // A leading "v" is already gone here, so "v1.3" and "1.3" give the same parts; anything
        // with a sign, space or letter in a part fails.
        var parts = s.Split('.');
        // Five digits at most keeps every part far below int.MaxValue, so Version.TryParse never
        // overflows; "1" alone and "1.2.3.4.5" are refused.
        if (parts.Length is < 2 or > 4 || parts.Any(p => p.Length == 0 || p.Length > 5 || !p.All(char.IsAsciiDigit)))
            return null;
        return Version.TryParse(s, out var v) ? v : null;
    }

    /// <summary>
    /// True when <paramref name="published"/> is newer than <paramref name="installed"/>, counting a
    /// missing build or revision part as zero — so an installed "1.3.0.0" and a published "1.3" are
    /// the same release.
    /// </summary>
    public static bool IsNewer(string published, Version installed)
    {
        static Version Norm(Version v) =>
            new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        var v = TryParseVersion(published);
        return v is not null && Norm(v) > Norm(installed);
    }

    /// <summary>Refuses anything but HTTPS (loopback allowed for development).</summary>
    public static string? CheckUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "The download link isn’t a web address.";
        if (uri.Scheme == Uri.UriSchemeHttps)
            return null;
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback
            ? null
            : "The download link isn’t secure (HTTPS).";
    }

    /// <summary>The exact bytes that are covered by the signature.</summary>
    public static byte[] SignedPayload(string version, string url, string sha256)
    {
        // The version as the dashboard signed it — not the manifest's own spelling, so a "1.3" next
        // to a "1.3.0" installer still verifies.
        var v = TryParseVersion(version)?.ToString() ?? version.Trim();
        // Newline-separated fields in a fixed order under a "v1" tag; changing order, trimming or
        // case here breaks every feed already signed.
        return Encoding.UTF8.GetBytes($"calmevel-update-v1\n{v}\n{url.Trim()}\n{sha256.Trim().ToLowerInvariant()}");
    }

    /// <returns>Null when the manifest is trustworthy, otherwise the reason it isn't.</returns>
    public static string? Verify(UpdateManifest manifest, string publicKeyBase64)
    {
        var urlError = CheckUrl(manifest.Url);
        if (urlError is not null)
            return urlError;
        // Exactly 64 hex digits is a SHA-256 digest; the check runs before the signature so a
        // malformed hash is reported as such.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            return "The update’s checksum isn’t valid.";

        try
        {
            using var ecdsa = ECDsa.Create();
            // The key must be SubjectPublicKeyInfo; a bad base64 string throws FormatException,
            // which the catch below turns into a refusal.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var signature = Convert.FromBase64String(manifest.Signature);
            var payload = SignedPayload(manifest.Version, manifest.Url, manifest.Sha256);
            // VerifyData hashes the payload with SHA-256 itself; the signature must be in the
            // default IEEE P1363 form that SignData produces.
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                ? null
                : "The update’s signature doesn’t match, so it was not trusted.";
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return "The update’s signature couldn’t be checked, so it was not trusted.";
        }
    }

    /// <summary>Signs a manifest.</summary>
    public static string Sign(string version, string url, string sha256, string privateKeyPkcs8Base64)
    {
        using var ecdsa = ECDsa.Create();
        // Sign and Verify share SignedPayload, so a manifest signed here verifies with the
        // matching public key.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        return Convert.ToBase64String(ecdsa.SignData(SignedPayload(version, url, sha256), HashAlgorithmName.SHA256));
    }

    public static async Task<string> Sha256OfAsync(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex, matching the lowercasing SignedPayload applies, so a computed hash
        // compares equal to the signed one.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Non-string values such as numbers count as missing, and whitespace-only strings become null
    /// through NonEmpty.
    /// </summary>
    private static string? String(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? Js.NonEmpty(s.Trim()) : null;
}
