/*
 * Orders version strings for the update check and the notification logic, giving a negative, zero
 * or positive result. Split turns each string into numeric core parts and prerelease identifiers,
 * Compare walks the cores and then the prereleases, and CompareIdentifier settles one identifier
 * pair.
 */
using System.Linq;

namespace FreeMyMemory.Core.Updates;

public static class VersionComparer
{
    // Prereleases exist (<major.minor.patch>-<loc>.<n>), so SemVer ordering must
    // be honored: 2.9.13-en.1 < 2.9.13. Numeric core first (missing parts count
    // as zero), then: no prerelease > any prerelease; numeric identifiers compare
    // numerically and sort before alphanumeric; missing prerelease identifier sorts lower.
    public static int Compare(string a, string b)
    {
        var (na, pa) = Split(a);
        var (nb, pb) = Split(b);
        // Shorter cores are padded with zeros, so '1.2' and '1.2.0' compare equal.
        for (int i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            long x = i < na.Length ? na[i] : 0;
            long y = i < nb.Length ? nb[i] : 0;
            if (x != y)
                return x.CompareTo(y);
        }

        if (pa.Length == 0 && pb.Length == 0)
            return 0;
        if (pa.Length == 0) return 1;
        if (pb.Length == 0) return -1;
        // Example: 'en.1' against 'en.2' ties on 'en', then 1 < 2 gives a negative result. 'en'
        // against 'en.1' ties and falls to the length check, so the shorter one is lower.
        for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            int c = CompareIdentifier(pa[i], pb[i]);
            if (c != 0) return c;
        }
        return pa.Length.CompareTo(pb.Length);
    }

    private static int CompareIdentifier(string x, string y)
    {
        bool numX = ulong.TryParse(x, out ulong nx);
        bool numY = ulong.TryParse(y, out ulong ny);
        if (numX && numY) return nx.CompareTo(ny);
        if (numX) return -1;
        if (numY) return 1;
        return Math.Sign(string.CompareOrdinal(x, y));
    }

    private static (long[] Nums, string[] Pre) Split(string v)
    {
        // Strip a leading 'v', drop the build-metadata tail, then split off the prerelease.
        v = (v ?? "").Trim();
        if (v.Length > 0 && (v[0] == 'v' || v[0] == 'V'))
            v = v[1..];
        int plus = v.IndexOf('+');
        if (plus >= 0)
            v = v[..plus];
        string pre = "";
        int dash = v.IndexOf('-');
        if (dash >= 0)
        {
            pre = v[(dash + 1)..];
            v = v[..dash];
        }
        // Parts that are not non-negative integers become 0, so '2.x' reads as 2.0, and an empty
        // string gives no parts and equals 0.
        long[] nums = v.Split('.', StringSplitOptions.RemoveEmptyEntries)
                       .Select(p => long.TryParse(p, out long n) && n >= 0 ? n : 0L)
                       .ToArray();
        string[] parts = pre.Length == 0
            ? Array.Empty<string>()
            : pre.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return (nums, parts);
    }
}
