namespace Selnerex.Core.Text;

/// <summary>Decides what one inserted snippet came to, unchanged, edited, or changed and restored, from the reads of the field the shell hands in.</summary>
public sealed class EditCheck
{
    /// <summary>Why a snippet was not watched at all.</summary>
    public enum NotWatched
    {
        Secure, NotEditable, Selection, NoElement, OwnApp, NoCaret, Length, Unverified, VoiceEdit, Snippet,
    }

    /// <summary>What ended a watch.</summary>
    public enum End { Time, LeftField, Surroundings, WroteOn, Cleared, NextDictation, Suspended, Quit }

    public const double Window = 60;
    /// <summary>
    /// Distances above this are logged only as more than it. Distance never returns more than one
    /// past it.
    /// </summary>
    public const int MaxDistance = 64;
    /// <summary>
    /// An original remainder longer than this after the common prefix is not measured and counts as
    /// over the cap.
    /// </summary>
    public const int MaxMeasured = 4096;

    /// <summary>The scalars inserted.</summary>
    private readonly int[] original;
    /// <summary>What the field held when it was last read, null until the first read.</summary>
    private string? latest;
    /// <summary>Seconds to the first read that no longer began with the inserted snippet, kept once it is set.</summary>
    private double? firstChange;
    /// <summary>The distance measured on the last read after the first change.</summary>
    private int? distance;

    /// <summary>
    /// A non-null Reason means the snippet was not watched and the other values are unused.
    /// </summary>
    public sealed record Result(NotWatched? Reason, double? FirstChange = null, int? Distance = null, End WatchEnd = End.Time, double At = 0)
    {
        public static Result NotWatchedBecause(NotWatched reason) => new(reason);

        public static Result Watched(double? firstChange, int? distance, End end, double at) =>
            new(null, firstChange, distance, end, at);

        public string LogLine
        {
            get
            {
                if (Reason is { } reason)
                    return "Edit check: not watched (" + RawValue(reason) + ")";
                // A watch that ran its full time shows the fixed 60 s, not At.
                var ending = WatchEnd == End.Time ? "watched 60 s" : RawValue(WatchEnd) + " at " + Seconds(At);
                if (FirstChange is { } first && Distance is { } edited)
                {
                    // 0 means the last read began with the snippet again. 65 comes out as ">64
                    // chars".
                    var change = edited == 0
                        ? "changed and restored"
                        : edited <= MaxDistance
                            ? $"edited {edited} char{(edited == 1 ? "" : "s")}"
                            : $"edited >{MaxDistance} chars";
                    return $"Edit check: {change}, first change {Seconds(first)}, {ending}";
                }
                return WatchEnd != End.Time ? "Edit check: unchanged, " + ending : "Edit check: unchanged 60 s";
            }
        }

        /// <summary>
        /// Negative times show as 0.0. The invariant culture keeps the point as the decimal mark,
        /// as in "1.5 s".
        /// </summary>
        private static string Seconds(double value) =>
            Math.Max(0, value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
    }

    public static string RawValue(NotWatched reason) => reason switch
    {
        NotWatched.Secure => "secure field",
        NotWatched.NotEditable => "not editable",
        NotWatched.Selection => "replaced a selection",
        NotWatched.NoElement => "no field element",
        NotWatched.OwnApp => "own window",
        NotWatched.NoCaret => "no caret offset",
        NotWatched.Length => "length out of range",
        NotWatched.Unverified => "paste not seen",
        NotWatched.VoiceEdit => "voice edit",
        _ => "snippet",
    };

    public static string RawValue(End end) => end switch
    {
        End.Time => "60 s",
        End.LeftField => "left the field",
        End.Surroundings => "text around it changed",
        End.WroteOn => "wrote on after a fix",
        End.Cleared => "field cleared",
        End.NextDictation => "next dictation",
        End.Suspended => "sleep or lock",
        _ => "quit",
    };

    public EditCheck(string original)
    {
        this.original = Chars.Scalars(original);
    }

    /// <summary>Takes what one read of the field held, seconds since the insert, a read equal to the last one is skipped.</summary>
    public void Observe(string span, double seconds)
    {
        // Identical reads are skipped, so polling an unchanged field costs no new measure.
        if (span == latest) return;
        latest = span;
        var current = Chars.Scalars(span);
        // Set once, on the first read that no longer begins with the snippet. Text typed after the
        // snippet alone is not a change. Negative times count as 0.
        firstChange ??= StartsWith(current, original) ? null : Math.Max(0, seconds);
        // Measured again on every new read, so the last read counts. A field that returns to start
        // with the snippet ends at 0.
        if (firstChange != null) distance = Distance(original, current);
    }

    private static bool StartsWith(int[] a, int[] prefix)
    {
        if (a.Length < prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++)
            if (a[i] != prefix[i]) return false;
        return true;
    }

    /// <summary>The result of the watch, with a distance only once there was a change.</summary>
    public Result Finish(End end, double seconds) =>
        Result.Watched(firstChange, firstChange != null ? distance ?? 0 : null, end, Math.Max(0, seconds));

    /// <summary>The edit distance in scalars after the common prefix, capped one past the cap, and one past the cap when more than 4096 scalars remain of the original.</summary>
    public static int Distance(string original, string edited, int cap = MaxDistance)
        => Distance(Chars.Scalars(original), Chars.Scalars(edited), cap);

    /// <summary>
    /// Banded edit distance: only cells within cap of the diagonal are filled, so each row costs at
    /// most 2·cap+1 cells.
    /// </summary>
    private static int Distance(int[] aIn, int[] bIn, int cap = MaxDistance)
    {
        // inf stands for more than cap. A negative cap is taken as 0.
        int inf = Math.Max(0, cap) + 1;
        int common = 0;
        while (common < aIn.Length && common < bIn.Length && aIn[common] == bIn[common])
            common++;
        int[] a = aIn[common..], b = bIn[common..];

        int n = a.Length;
        // Nothing of the original is left past the prefix, so extra text costs nothing: "hello"
        // against "hello world" is 0.
        if (n == 0) return 0;
        if (n > MaxMeasured) return inf;

        // Later scalars of b could only be reached with more than cap inserts. With n = 10 and cap
        // 64, at most 74 are kept.
        int m = Math.Min(b.Length, n + inf - 1);
        // b is empty past the prefix, so only deletions remain.
        if (m <= 0) return Math.Min(n, inf);

        int band = inf - 1;
        int[] prev = new int[m + 1], curr = new int[m + 1];
        // Cells outside the band stay at inf and read as over the cap.
        Array.Fill(prev, inf);
        Array.Fill(curr, inf);
        for (int j = 0; j <= Math.Min(m, band); j++) prev[j] = j;

        for (int i = 1; i <= n; i++)
        {
            int currLow = Math.Max(0, i - band);
            int currHigh = Math.Min(m, i + band);
            // The row lies wholly past the end of b, so more than cap deletions are needed.
            if (currLow > currHigh) return inf;

            int prevLow = Math.Max(0, i - 1 - band);
            int prevHigh = Math.Min(m, i - 1 + band);
            int left = inf;
            if (currLow == 0) { curr[0] = i; left = i; }
            int rowMin = currLow == 0 ? i : inf;
            for (int j = Math.Max(1, currLow); j <= currHigh; j++)
            {
                // Cells outside the previous row's band are taken as inf, so values left over from
                // the swap are never read.
                int diag = j - 1 >= prevLow && j - 1 <= prevHigh ? prev[j - 1] : inf;
                int up = j >= prevLow && j <= prevHigh ? prev[j] : inf;
                // Capping at inf keeps out-of-band costs from growing.
                int best = Math.Min(Math.Min(diag + (a[i - 1] == b[j - 1] ? 0 : 1), up + 1), Math.Min(left + 1, inf));
                curr[j] = best;
                left = best;
                rowMin = Math.Min(rowMin, best);
            }
            // Row minimums never fall, so once a whole row is over the cap the result is too.
            if (rowMin >= inf) return inf;
            (prev, curr) = (curr, prev);
        }
        // The last-row minimum matches the original remainder against the closest prefix of the
        // edited one, so trailing text is free. "cat" against "cart and more" leaves "t" and "rt
        // and more", distance 1.
        int finalLow = Math.Max(0, n - band);
        int finalHigh = Math.Min(m, n + band);
        if (finalLow > finalHigh) return inf;
        int minimum = inf;
        for (int j = finalLow; j <= finalHigh; j++)
            minimum = Math.Min(minimum, prev[j]);
        return Math.Min(minimum, inf);
    }
}
