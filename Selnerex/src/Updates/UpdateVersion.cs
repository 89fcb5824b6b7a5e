namespace Selnerex.Updates;

/// <summary>SemVer precedence. <see cref="IsNewer"/> compares the build number first:
/// a lower build is older whatever the text says.</summary>
public static class UpdateVersion
{
    /// <summary>Negative if a is older, zero if equal, positive if newer. Both must be
    /// <see cref="UpdateFeed.IsVersion"/>.</summary>
    public static int Compare(string a, string b)
    {
        // Invalid text throws rather than ordering, so only validated versions are compared.
        if (!UpdateFeed.IsVersion(a) || !UpdateFeed.IsVersion(b)) throw new ArgumentException("not a version");
        var (core1, pre1) = Split(a);
        var (core2, pre2) = Split(b);
        for (var i = 0; i < 3; i++)
        {
            var cmp = Numeric(core1[i], core2[i]);
            if (cmp != 0) return cmp;
        }
        // A prerelease ranks below its release: 1.0.0-beta < 1.0.0.
        if (pre1 is null || pre2 is null) return pre1 is not null ? -1 : pre2 is not null ? 1 : 0;
        var one = pre1.Split('.');
        var two = pre2.Split('.');
        for (var i = 0; i < Math.Min(one.Length, two.Length); i++)
        {
            // A numeric identifier ranks below an alphanumeric one, and numeric identifiers are
            // compared by value: "2" < "10", "1" < "alpha".
            var a1 = one[i].All(char.IsAsciiDigit);
            var a2 = two[i].All(char.IsAsciiDigit);
            var cmp = a1 && a2 ? Numeric(one[i], two[i]) : a1 ? -1 : a2 ? 1 : Math.Sign(string.CompareOrdinal(one[i], two[i]));
            if (cmp != 0) return cmp;
        }
        // With an equal prefix, more identifiers win: 1.0.0-alpha < 1.0.0-alpha.1.
        return Math.Sign(one.Length - two.Length);
    }

    /// <summary>Strictly newer: a higher build whose version is not lower. An equal build
    /// is never newer, whatever the version text says.</summary>
    public static bool IsNewer(UpdateRelease r, string version, long build) => r.Build > build && Compare(r.Version, version) >= 0;

    static (string[] Core, string? Pre) Split(string v)
    {
        var dash = v.IndexOf('-');
        // Splits at the first dash only, because the prerelease part may contain dashes itself.
        return dash < 0 ? ([.. v.Split('.')], null) : ([.. v[..dash].Split('.')], v[(dash + 1)..]);
    }

    /// <summary>
    /// Compares digit strings without parsing them. Leading zeros are dropped and the longer string
    /// is larger: "9" &lt; "10".
    /// </summary>
    static int Numeric(string a, string b)
    {
        var x = a.TrimStart('0');
        var y = b.TrimStart('0');
        return x.Length == y.Length ? Math.Sign(string.CompareOrdinal(x, y)) : Math.Sign(x.Length - y.Length);
    }
}
