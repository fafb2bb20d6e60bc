/*
 * Converts between bytes and the URL-safe base64 alphabet without padding. Decode restores the
 * padding: for example, a 22-character string gets (4 − 22 % 4) % 4 = 2 "=" characters added.
 */
using System.Text;

namespace NorvaNor.Infrastructure.Crypto;

public static class Base64Url
{
    public static string Encode(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public static string EncodeText(string s) => Encode(Encoding.UTF8.GetBytes(s));
}
