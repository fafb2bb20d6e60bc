/*
 * Holds the decoded claims of a licence key as an immutable record. LicensePolicy.Evaluate reads
 * only ExpiresUtc, and the other claims are carried for callers.
 */
namespace NorvaNor.Domain.Licensing;

/// <summary>Payload of the signed key blob. `SiteIds` empty means "any site" (head office).</summary>
public sealed record LicenseClaims
{
    public required string LicenseId { get; init; }         // server-assigned, revocation key
    public required string Organization { get; init; }
    public required string Edition { get; init; }           // "Solo" | "Multi"
    public required IReadOnlyList<string> SiteIds { get; init; }
    public required int MaxDevices { get; init; }
    public required DateTimeOffset IssuedUtc { get; init; }
    /// <summary>
    /// The grace period is counted from this instant.
    /// </summary>
    public required DateTimeOffset ExpiresUtc { get; init; }
    public int PolicyVersion { get; init; } = 1;
}
