/*
 * Checks and creates licence tokens of the form base64url(JSON claims) "." base64url(ECDSA
 * signature over those exact bytes). Verify returns null for a blank token, the wrong number of
 * parts, bad base64, a bad signature or bad JSON. The signature is checked before the claims are
 * deserialized. Issue is the inverse of Verify.
 */
using System.Text.Json;
using NorvaNor.Domain.Licensing;

namespace NorvaNor.Infrastructure.Crypto;

public sealed class LicenseVerifier(string publicKeyBase64)
{
    public LicenseClaims? Verify(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = Base64Url.Decode(parts[0]);
            var sig = Base64Url.Decode(parts[1]);
            return !Signatures.Verify(payload, sig, publicKeyBase64)
                ? null
                : JsonSerializer.Deserialize<LicenseClaims>(payload, Json.Options);
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    public static string Issue(LicenseClaims claims, string privateKeyPkcs8Base64)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, Json.Options);
        var sig = Signatures.Sign(payload, privateKeyPkcs8Base64);
        return $"{Base64Url.Encode(payload)}.{Base64Url.Encode(sig)}";
    }
}
