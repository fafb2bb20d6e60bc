/*
 * Encrypts strings with Windows DPAPI for the current user and returns base64 text. Only the same
 * Windows user, with the same fixed entropy bytes, can unprotect the result, so changing Entropy
 * makes previously stored values unreadable.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNor.Infrastructure.Crypto;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaNor.v1");

    public string Protect(string plaintext) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedBase64) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser));
}
