/*
 * Decides licence status from the claims, the current time and an optional last trusted time, and
 * whether that status permits new writes.
 */
namespace NorvaNor.Domain.Licensing;

/// <summary>Pure policy decisions so the UI, the API and the tests cannot disagree.</summary>
public static class LicensePolicy
{
    /// <summary>The key is honored until expiry plus a 14-day grace, then refused.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    /// <summary>Rollback defense: the wall clock is trusted only within 6 h of the last tamper-safe
    /// reference (signed time issued by the API, or previous unlock time).</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(6);

    public static LicenseStatus Evaluate(LicenseClaims claims, DateTimeOffset now, DateTimeOffset? lastSeenUtc)
    {
        // Runs before the expiry checks, so a rolled-back clock cannot make a lapsed key look
        // valid. For example, with last seen at 12:00 and now at 05:00 the same day, 11:00 < 12:00
        // gives ClockRollback, while 07:00 passes.
        if (lastSeenUtc is { } seen && now + ClockTolerance < seen)
            return LicenseStatus.ClockRollback;
        if (now < claims.ExpiresUtc) return LicenseStatus.Valid;
        // When now equals ExpiresUtc exactly, the result is Grace, not Valid.
        if (now < claims.ExpiresUtc + Grace) return LicenseStatus.Grace;
        return LicenseStatus.Expired;
    }

    /// <summary>Data first, then features: read-only keeps serving sales while refusing new writes.</summary>
    public static bool AllowsNewWork(LicenseStatus s) => s is LicenseStatus.Valid or LicenseStatus.Grace;
}
