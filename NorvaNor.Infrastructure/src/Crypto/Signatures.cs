/*
 * Defines the secret-protection contract and static ECDSA helpers over base64-encoded keys:
 * SubjectPublicKeyInfo for public keys and PKCS#8 for private keys. Verify returns false for a
 * malformed key or base64 text, while Sign lets such errors throw.
 */
using System.Security.Cryptography;

namespace NorvaNor.Infrastructure.Crypto;

public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedBase64);
}

/// <summary>ECDSA P-256 / SHA-256.</summary>
public static class Signatures
{
    public static bool Verify(byte[] data, byte[] signature, string publicKeyBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // The curve is taken from the imported key rather than from ECDsa.Create().
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }

    public static byte[] Sign(byte[] data, string privateKeyPkcs8Base64)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        // Produces the .NET default IEEE P1363 signature format, which VerifyData expects by
        // default.
        return ecdsa.SignData(data, HashAlgorithmName.SHA256);
    }

    public static (string PublicKeyBase64, string PrivateKeyBase64) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>
    /// Hashes the stream from its current position to the end.
    /// </summary>
    public static string Sha256Hex(Stream s) => Convert.ToHexStringLower(SHA256.HashData(s));
}
