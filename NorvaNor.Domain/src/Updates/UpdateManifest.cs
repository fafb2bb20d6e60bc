/*
 * Holds a release as the update server publishes it: the manifest fields that the update check
 * and the download read, and the signed envelope that carries the manifest's JSON bytes with their
 * signature, both in base64.
 */
namespace NorvaNor.Domain.Updates;

/// <summary>Une version publiée sur un canal de mise à jour.</summary>
public sealed record UpdateManifest
{
    public required string Version { get; init; }
    public required string MinimumSupportedVersion { get; init; }
    public bool Paused { get; init; }
    public bool Required { get; init; }
    public DateTimeOffset? RequiredDeadlineUtc { get; init; }
    public required string PackageUrl { get; init; }
    public long PackageSize { get; init; }
    public required string PackageSha256 { get; init; }
}

/// <summary>Le manifeste tel qu'il arrive : ses octets JSON et leur signature, en base64.</summary>
public sealed record SignedManifest(string ManifestBase64, string SignatureBase64);
