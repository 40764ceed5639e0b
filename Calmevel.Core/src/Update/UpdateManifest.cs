/*
 * Describes an available update: version, download URL, SHA-256 hash, signature and notes.
 */
namespace Calmevel.Core.Update;

public sealed record UpdateManifest(
    string Version,
    string Url,
    string Sha256,
    string Signature,
    string Notes);
