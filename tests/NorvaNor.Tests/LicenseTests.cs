/*
 * Licence: a signed token is accepted only with its own key and untouched, and the policy turns
 * its expiry and the last trusted time into a status.
 */
using NorvaNor.Domain.Licensing;
using NorvaNor.Infrastructure.Crypto;

namespace NorvaNor.Tests;

public class LicenseTests
{
    static readonly DateTimeOffset Expiry = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);

    static readonly LicenseClaims Claims = new()
    {
        LicenseId = "L-1", Organization = "Boutique", Edition = "Multi", SiteIds = ["s1", "s2"], MaxDevices = 3,
        IssuedUtc = Expiry.AddYears(-1), ExpiresUtc = Expiry,
    };

    [Fact]
    public void Verify_accepts_a_token_signed_with_the_key_and_refuses_a_tampered_one()
    {
        // A fresh key pair per test means no token can verify with a key from elsewhere.
        var (pub, priv) = Signatures.NewKeyPair();
        var token = LicenseVerifier.Issue(Claims, priv);

        var claims = new LicenseVerifier(pub).Verify(token);
        Assert.Equal(("Boutique", Expiry), (claims!.Organization, claims.ExpiresUtc));
        Assert.Equal(["s1", "s2"], claims.SiteIds);

        // The token is two dot-separated parts. The first one decodes to text, where "2027" is
        // replaced by "2099" to push the expiry back, while the old signature is kept; Verify must
        // refuse it.
        var parts = token.Split('.');
        var forged = Base64Url.EncodeText(System.Text.Encoding.UTF8.GetString(Base64Url.Decode(parts[0])).Replace("2027", "2099"));
        Assert.Null(new LicenseVerifier(pub).Verify(forged + "." + parts[1]));
        // A token that is untouched but checked with another public key is refused as well.
        Assert.Null(new LicenseVerifier(Signatures.NewKeyPair().PublicKeyBase64).Verify(token));
        // A string with no dot and an empty string both give null rather than an exception.
        Assert.Null(new LicenseVerifier(pub).Verify("pas-un-jeton"));
        Assert.Null(new LicenseVerifier(pub).Verify(""));
    }

    [Fact]
    public void Policy_gives_valid_grace_expired_and_clock_rollback()
    {
        Assert.Equal(LicenseStatus.Valid, LicensePolicy.Evaluate(Claims, Expiry.AddDays(-1), null));
        // At the expiry instant, and up to 13 days after it, the status is Grace; at 14 days it is
        // Expired.
        Assert.Equal(LicenseStatus.Grace, LicensePolicy.Evaluate(Claims, Expiry, null));
        Assert.Equal(LicenseStatus.Grace, LicensePolicy.Evaluate(Claims, Expiry.AddDays(13), null));
        Assert.Equal(LicenseStatus.Expired, LicensePolicy.Evaluate(Claims, Expiry.AddDays(14), null));
        // The third argument is the last trusted time. A value 7 hours ahead of the current time
        // reads as a rolled-back clock, while 5 hours ahead is still Valid, so the allowed drift
        // lies between the two.
        Assert.Equal(LicenseStatus.ClockRollback, LicensePolicy.Evaluate(Claims, Expiry.AddDays(-10), Expiry.AddDays(-10).AddHours(7)));
        Assert.Equal(LicenseStatus.Valid, LicensePolicy.Evaluate(Claims, Expiry.AddDays(-10), Expiry.AddDays(-10).AddHours(5)));
        // Grace still allows new work; Expired and Missing do not.
        Assert.True(LicensePolicy.AllowsNewWork(LicenseStatus.Grace));
        Assert.False(LicensePolicy.AllowsNewWork(LicenseStatus.Expired));
        Assert.False(LicensePolicy.AllowsNewWork(LicenseStatus.Missing));
    }
}
