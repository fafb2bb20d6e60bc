/*
 * Compares dotted version strings numerically, part by part, so 2.10.0 is above 2.9.0. A missing
 * or unreadable part counts as 0, so 2.1 equals 2.1.0.
 */
namespace NorvaNor.Domain.Updates;

public static class SemVer
{
    /// <summary>Négatif si a &lt; b, zéro si égales, positif si a &gt; b.</summary>
    public static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static long[] Parts(string v) =>
        v.Trim().Split('.')
            .Select(p => long.TryParse(p, out var n) ? n : 0)
            .ToArray();
}
