/*
 * Rewrites dictated addresses and numbers in text through NumberEngine and counts the edits per
 * Kind in a Tally. Apply runs the address pass, then the number pass on its output, feeding one
 * shared tally. Each pass returns its input unchanged unless a Russian or English language is
 * requested. The address pass also requires a marker substring first.
 */
namespace Selnerex.Core.Text;

public static class NumberRules
{
    /// <summary>
    /// Declaration order sets the order of entries in LogText.
    /// </summary>
    public enum Kind
    {
        Number, Decimal, Date, Time, Percent, Money, Measure, Range,
        Phone, Email, Url, Kept,
    }

    // Raw-значение типа для лога ("number", "date", ...).
    public static string RawValue(this Kind kind) => kind.ToString().ToLowerInvariant();

    // Счётчик правок по типам.
    public sealed class Tally : IEquatable<Tally>
    {
        private readonly Dictionary<Kind, int> counts = new();
        public IReadOnlyDictionary<Kind, int> Counts => counts;

        /// <summary>
        /// A missing kind starts at zero. Adding zero still creates a key, which Equals counts but
        /// IsEmpty and LogText ignore.
        /// </summary>
        public void Add(Kind kind, int count = 1) =>
            counts[kind] = counts.GetValueOrDefault(kind) + count;

        public void Add(Tally other)
        {
            // ToArray snapshots the entries, so adding a tally to itself doubles each count
            // instead of changing the dictionary while it is enumerated.
            foreach (var (k, c) in other.counts.ToArray()) Add(k, c);
        }

        public bool IsEmpty => counts.Values.All(c => c == 0);

        // Текст лога: без нулевых типов; null, если считать нечего.
        public string? LogText
        {
            get
            {
                // E.g. number 2 and date 1 give "number 2, date 1".
                var parts = Enum.GetValues<Kind>()
                    .Where(k => counts.GetValueOrDefault(k) > 0)
                    .Select(k => $"{NumberRules.RawValue(k)} {counts[k]}")
                    .ToList();
                return parts.Count == 0 ? null : string.Join(", ", parts);
            }
        }

        public bool Equals(Tally? other) =>
            other != null
            && other.counts.Count == counts.Count
            && counts.All(kv => other.counts.TryGetValue(kv.Key, out var c) && c == kv.Value);

        public override bool Equals(object? obj) => Equals(obj as Tally);

        /// <summary>
        /// Equal tallies hold the same number of keys, so the hash agrees with Equals.
        /// </summary>
        public override int GetHashCode() => counts.Count;
    }

    // ========================================================================
    // Публичный фасад.
    // ========================================================================

    // Маркеры, без которых продиктованного адреса в тексте нет.
    private static readonly string[] AddressNeedlesRU = ["точк", "собак", "слэш", "слеш"];
    /// <summary>
    /// Matching is ordinal and case-sensitive. " at " is padded with spaces so words like "that" do
    /// not hit. The Russian needles are lowercase stems, so they match inflected forms.
    /// </summary>
    private static readonly string[] AddressNeedlesEN = ["dot", "Dot", " at ", "slash"];

    // Адресный этап идёт до числового.
    public static string Apply(string text, IReadOnlyList<string> languages,
        IReadOnlyList<string>? @protected = null, Tally? tally = null)
    {
        // A fresh tally lets the passes run when the caller passes none; its counts are then
        // discarded.
        tally ??= new Tally();
        var afterAddresses = Addresses(text, languages, @protected, tally);
        return Numbers(afterAddresses, languages, @protected, tally);
    }

    // Только адресный этап.
    public static string Addresses(string text, IReadOnlyList<string> languages,
        IReadOnlyList<string>? @protected = null, Tally? tally = null)
    {
        var (ru, en) = Scripts(languages);
        if (!ru && !en) return text;
        // Ранний выход: без адресного маркера адрес невозможен.
        if (!MayHoldAddress(text, ru, en)) return text;
        var e = new NumberEngine(text, ru, en, @protected ?? Array.Empty<string>(), NumberEngine.Literals.Addresses);
        e.AddressesPass();
        tally?.Add(e.Tally);
        return e.Rendered;
    }

    // Только числовой этап.
    public static string Numbers(string text, IReadOnlyList<string> languages,
        IReadOnlyList<string>? @protected = null, Tally? tally = null)
    {
        var (ru, en) = Scripts(languages);
        if (!ru && !en) return text;
        // Addresses needs no such check, since an empty text holds no marker.
        if (text.Length == 0) return text;
        var e = new NumberEngine(text, ru, en, @protected ?? Array.Empty<string>(), NumberEngine.Literals.Numbers);
        e.NumbersPass();
        tally?.Add(e.Tally);
        return e.Rendered;
    }

    /// <summary>
    /// Prefix match, so tags such as en-US select the script; a list with both languages enables
    /// both.
    /// </summary>
    internal static (bool ru, bool en) Scripts(IReadOnlyList<string> languages) =>
        (languages.Any(l => Chars.Lower(l).StartsWith("ru", StringComparison.Ordinal)),
         languages.Any(l => Chars.Lower(l).StartsWith("en", StringComparison.Ordinal)));

    // Ранний выход: адреса нет, если нет русских «точки»/«собаки»/«слэша»
    // или английских «dot»/«at»/«slash». Токен «Dot» ловит заглавную первую букву.
    internal static bool MayHoldAddress(string text, bool ru, bool en)
    {
        // Only a gate: a hit means the engine runs, not that an address exists.
        if (ru && AddressNeedlesRU.Any(n => text.Contains(n, StringComparison.Ordinal))) return true;
        return en && AddressNeedlesEN.Any(n => text.Contains(n, StringComparison.Ordinal));
    }
}
