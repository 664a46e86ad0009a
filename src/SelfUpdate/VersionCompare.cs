namespace Talrarix.Launcher.SelfUpdate;

/// <summary>
/// Ordering of launcher versions. A tag is "v2.1.0", and the comparison is what refuses a
/// downgrade: an older version must not replace the one running just because its signature
/// verified.
/// </summary>
public static class VersionCompare
{
    /// <summary>1 when a is newer, 0 when equal, -1 when a is older.</summary>
    public static int Compare(string a, string b)
    {
        // Build metadata after '+' is dropped and a missing or non-numeric core part counts as 0,
        // so "v2.1" equals "2.1.0+build7".
        var (pa, preA) = Split(a);
        var (pb, preB) = Split(b);
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            // A shorter core is padded with zeros, so "2.1" and "2.1.0" compare equal here.
            long x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x > y ? 1 : -1;
        }
        // Equal core: a release outranks its own prerelease, per semver.
        if (preA.Length == 0 && preB.Length == 0) return 0;
        if (preA.Length == 0) return 1;
        if (preB.Length == 0) return -1;
        int m = Math.Max(preA.Length, preB.Length);
        for (int i = 0; i < m; i++)
        {
            if (i >= preA.Length) return -1;   // fewer identifiers means lower
            if (i >= preB.Length) return 1;
            // A numeric identifier ranks below an alphanumeric one; two numeric ones compare by
            // value, so "rc.10" is newer than "rc.9".
            bool an = long.TryParse(preA[i], out long x), bn = long.TryParse(preB[i], out long y);
            int c = an && bn ? x.CompareTo(y) : an ? -1 : bn ? 1 : string.CompareOrdinal(preA[i], preB[i]);
            if (c != 0) return c > 0 ? 1 : -1;
        }
        return 0;
    }

    /// <summary>True when <paramref name="candidate"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current) => Parsable(candidate) && (!Parsable(current) || Compare(candidate, current) > 0);

    /// <summary>
    /// A version must start with a digit after any leading 'v'; a candidate failing this is never
    /// newer, and a current version failing it loses to any parsable candidate.
    /// </summary>
    static bool Parsable(string v) => !string.IsNullOrWhiteSpace(v) && char.IsDigit((v ?? "").TrimStart('v', 'V').FirstOrDefault());

    static (long[] core, string[] pre) Split(string v)
    {
        v = (v ?? "").Trim().TrimStart('v', 'V');
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        string pre = "";
        int dash = v.IndexOf('-');
        // Only the first dash splits, so "2.0.0-rc-1" keeps "rc-1" as a single prerelease
        // identifier.
        if (dash >= 0) { pre = v[(dash + 1)..]; v = v[..dash]; }
        var core = v.Split('.', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => long.TryParse(p, out long n) ? n : 0).ToArray();
        return (core, pre.Length == 0 ? Array.Empty<string>() : pre.Split('.'));
    }
}
