using System.Globalization;
using System.Text;
using K = Selnerex.Core.Text.NumberRules.Kind;

namespace Selnerex.Core.Text;

/// <summary>
/// One text through one NumberRules stage. The address pass writes dictated e-mail addresses and
/// URLs ("ivan at gmail dot com", "гугл точка ком слэш карты"); the number pass writes number words
/// as digits, dates, times, percents, money, measures, ranges and phone numbers. Words of a
/// protected term stay as they are and count as Kept.
/// </summary>
internal sealed class NumberEngine
{
    // Какие письменные формы пишет этот движок.
    [Flags]
    public enum Literals { None = 0, Addresses = 1, Numbers = 2 }

    // Одно число в серии числовых слов: значение и его токены A..B.
    private sealed class Item(NumRun run, NumValue v)
    {
        public NumRun Run { get; } = run;
        public NumValue V { get; } = v;
        public int A => Run.Comps[V.Lo].Tok;
        public int B => Run.Comps[V.Hi].Tok;
        // Force: пишется цифрами и без контекста; Silent: уже посчитано с соседом.
        public bool Force, Silent;
    }

    private readonly List<NumTok> toks;
    private readonly bool ru, en;
    private readonly Literals literals;
    private readonly string?[] put;
    private readonly bool[] isKept;
    private readonly List<(int A, int B)> kept = [];

    public NumberRules.Tally Tally { get; } = new();

    public string Rendered
    {
        get
        {
            var sb = new StringBuilder();
            for (int i = 0; i < toks.Count; i++) sb.Append(put[i] ?? toks[i].Text);
            return sb.ToString();
        }
    }

    public NumberEngine(string text, bool ru, bool en, IReadOnlyList<string> @protected, Literals literals)
    {
        toks = NumLex.Lex(text);
        this.ru = ru;
        this.en = en;
        this.literals = literals;
        put = new string?[toks.Count];
        isKept = new bool[toks.Count];
        foreach (var term in @protected) Protect(term);
    }

    // Защищённый термин ищется по ключам слов, подряд, через одиночные пробелы.
    private void Protect(string term)
    {
        var keys = NumLex.Lex(term).Where(t => t.Kind != NumTokKind.Space).Select(t => t.Key).ToList();
        if (keys.Count == 0) return;
        for (int i = 0; i < toks.Count; i++)
        {
            int j = i, m = 0;
            while (j >= 0 && toks[j].Key == keys[m])
            {
                if (++m == keys.Count) break;
                j = Next(j);
            }
            if (m < keys.Count) continue;
            kept.Add((i, j));
            for (int x = i; x <= j; x++) isKept[x] = true;
        }
    }

    // A protected term counts once when it holds a word that this pass would have rewritten.
    private void CountKept(Func<int, bool> rewritable)
    {
        foreach (var (a, b) in kept)
            if (Enumerable.Range(a, b - a + 1).Any(rewritable)) Tally.Add(K.Kept);
    }

    // ---- tokens ------------------------------------------------------------

    // Next non-space token; a line break ends the reach.
    private int Next(int i)
    {
        int j = i + 1;
        if (j < toks.Count && toks[j].Kind == NumTokKind.Space)
        {
            if (toks[j].Newline) return -1;
            j++;
        }
        return j < toks.Count ? j : -1;
    }

    private int Prev(int i)
    {
        int j = i - 1;
        if (j >= 0 && toks[j].Kind == NumTokKind.Space)
        {
            if (toks[j].Newline) return -1;
            j--;
        }
        return j;
    }

    private int NextWord(int i)
    {
        int j = i < 0 ? -1 : Next(i);
        return j >= 0 && toks[j].Kind == NumTokKind.Word ? j : -1;
    }

    private int PrevWord(int i)
    {
        int j = i < 0 ? -1 : Prev(i);
        return j >= 0 && toks[j].Kind == NumTokKind.Word ? j : -1;
    }

    private string Key(int i) => i < 0 ? "" : toks[i].Key;

    private bool Put(int a, int b, string text)
    {
        for (int x = a; x <= b; x++) if (isKept[x] || put[x] != null) return false;
        put[a] = text;
        for (int x = a + 1; x <= b; x++) put[x] = "";
        return true;
    }

    // ---- addresses ---------------------------------------------------------

    public void AddressesPass()
    {
        if (!literals.HasFlag(Literals.Addresses)) return;
        CountKept(i => IsAt(i) || NumLexicon.DotWords.Contains(toks[i].Key) || NumLexicon.SlashWords.Contains(toks[i].Key));
        for (int i = 0; i < toks.Count; i++)
        {
            if (toks[i].Kind != NumTokKind.Word || isKept[i] || put[i] != null) continue;
            if (IsAt(i) && Email(i)) continue;
            int end = Domain(i, true, out var domain);
            if (end >= 0 && Put(i, end, domain))
            {
                Tally.Add(K.Url);
                i = end;
            }
        }
    }

    private bool IsAt(int i) => toks[i].Latin
        ? en && NumLexicon.AtWordsEN.Contains(toks[i].Key)
        : ru && NumLexicon.AtWordsRU.Contains(toks[i].Key);

    private bool Spoken(int i) => IsAt(i) || NumLexicon.DotWords.Contains(toks[i].Key)
        || NumLexicon.SlashWords.Contains(toks[i].Key) || NumLexicon.LocalJoiners.ContainsKey(toks[i].Key);

    // Слово адреса: свободное слово или число, не служебное и не из стоп-списка.
    private bool AddressWord(int i, bool stops) =>
        i >= 0 && toks[i].Kind is NumTokKind.Word or NumTokKind.Num && !isKept[i] && put[i] == null && !Spoken(i)
        && (!stops || !NumLexicon.AddressStops.Contains(toks[i].Key) || NumLexicon.Brands.ContainsValue(toks[i].Key));

    // "ivan dot petrov at gmail dot com" → "ivan.petrov@gmail.com"
    private bool Email(int at)
    {
        int start = PrevWord(at);
        if (!AddressWord(start, true) || toks[at].Latin && toks[start].Cyrillic) return false;
        var local = toks[start].Key;
        while (true)
        {
            // A spoken joiner ("dot", "подчеркивание") or a written one right against both words.
            int j = Prev(start), w = PrevWord(j);
            if (j > 0 && j == start - 1 && toks[j].Text is "." or "_" or "-" && toks[j - 1].Kind is NumTokKind.Word or NumTokKind.Num)
                w = j - 1;
            else if (j < 0 || isKept[j] || !NumLexicon.LocalJoiners.ContainsKey(toks[j].Key)) break;
            if (!AddressWord(w, true)) break;
            local = toks[w].Key + NumLexicon.LocalJoiners.GetValueOrDefault(toks[j].Key, toks[j].Text) + local;
            start = w;
        }
        int end = Domain(NextWord(at), false, out var domain);
        if (end < 0 || !Put(start, end, local + "@" + domain)) return false;
        Tally.Add(K.Email);
        return true;
    }

    // Имя (точка имя)+ с доменом верхнего уровня в конце, затем (слэш слово)*. Returns the last
    // token, or -1.
    private int Domain(int i, bool stops, out string domain)
    {
        domain = "";
        var parts = new List<string>();
        bool cyrillic = false;
        int end = -1;
        for (int j = i; AddressWord(j, stops && parts.Count == 0); )
        {
            var key = toks[j].Key;
            if (parts.Count > 0 && Tld(j) is { } tld && (tld == "рф" || !cyrillic))
            {
                domain = string.Join(".", parts) + "." + tld;
                end = j;
            }
            if (toks[j].Cyrillic && !NumLexicon.Brands.ContainsKey(key)) cyrillic = true;
            parts.Add(NumLexicon.Brands.GetValueOrDefault(key, key));
            int dot = Next(j);
            if (dot < 0 || isKept[dot] || !NumLexicon.DotWords.Contains(toks[dot].Key)) break;
            j = Next(dot);
        }
        if (end < 0) return -1;
        for (int slash = Next(end); slash >= 0 && NumLexicon.SlashWords.Contains(toks[slash].Key) && !isKept[slash]; slash = Next(end))
        {
            int w = Next(slash);
            if (!AddressWord(w, false) || toks[w].Cyrillic) break;
            domain += "/" + toks[w].Key;
            end = w;
        }
        return end;
    }

    private string? Tld(int i)
    {
        var key = toks[i].Key;
        if (toks[i].Latin) return NumLexicon.Tlds.Contains(key) ? key : null;
        return NumLexicon.SpokenTLD.GetValueOrDefault(key);
    }

    // ---- numbers -----------------------------------------------------------

    public void NumbersPass()
    {
        if (!literals.HasFlag(Literals.Numbers)) return;
        CountKept(i => toks[i].Kind == NumTokKind.Word && Parts(i) is { } c && c.Any(x => x.Entry.Cls != NumCls.And));
        var items = Items();
        for (int k = 0; k < items.Count; k++)
        {
            var it = items[k];
            if (put[it.A] != null || put[it.B] != null) continue;
            if (it.Run.HyphenRange is var (lo, hi))
            {
                if (Put(it.A, it.B, Fmt(lo, it.Run.En) + "–" + Fmt(hi, it.Run.En))) Tally.Add(K.Range);
                continue;
            }
            int m = Phone(items, k);
            if (m < 0) m = Date(items, k);
            if (m < 0) m = Time(items, k);
            if (m < 0) m = BareYear(items, k);
            if (m < 0) m = Plain(items, k);
            k = Math.Max(k, m);
        }
    }

    private NumEntry? Entry(bool latin, string word) => latin
        ? (en ? NumLexicon.EnEntry(word) : null)
        : (ru ? NumLexicon.RuEntry(word) : null);

    // Числовые части слова ("twenty-five" → 20, 5); null, если хоть одна часть не число.
    private List<NumComp>? Parts(int i)
    {
        var t = toks[i];
        var list = new List<NumComp>();
        foreach (var part in t.Key.Split('-', '\u2011'))
        {
            if (Entry(t.Latin, part) is not { Fraction: false } e) return null;
            list.Add(new NumComp(i, e, list.Count == 0 ? null : '-', t.Latin));
        }
        return list;
    }

    // A word glued by @ . / _ to another word belongs to a written address or name and stays.
    private bool Glued(int i)
    {
        static bool Glue(NumTok t) => t.Kind == NumTokKind.Punct && t.Text is "@" or "." or "/" or "_";
        return i > 1 && Glue(toks[i - 1]) && toks[i - 2].Kind is NumTokKind.Word or NumTokKind.Num
            || i + 2 < toks.Count && Glue(toks[i + 1]) && toks[i + 2].Kind is NumTokKind.Word or NumTokKind.Num;
    }

    private List<Item> Items()
    {
        var items = new List<Item>();
        var comps = new List<NumComp>();
        int last = -1;
        void Flush()
        {
            // "hundred and fifty" with no number before "hundred" is no number to write.
            if (comps.Count > 0 && comps[0].Entry is not { Cls: NumCls.HundredWord or NumCls.Scale, Bare: false })
            {
                var run = new NumRun(comps, comps[0].En);
                items.AddRange(Parse(comps).Select(v => new Item(run, v)));
            }
            comps = [];
        }
        for (int i = 0; i < toks.Count; i++)
        {
            if (toks[i].Kind == NumTokKind.Space) continue;
            var c = toks[i].Kind == NumTokKind.Word && !isKept[i] && !Glued(i) ? Parts(i) : null;
            if (c is null) { Flush(); continue; }
            if (comps.Count > 0 && (Next(last) != i || comps[0].En != c[0].En)) Flush();
            var values = Parse(c);
            // "five-six" holds two whole numbers: a range in one word.
            if (c.Count > 1 && values.Count == 2 && values.All(v => !v.Ordinal))
            {
                Flush();
                var run = new NumRun(c, c[0].En, (values[0].Value, values[1].Value));
                items.Add(new Item(run, new NumValue(values[0].Value, 0, c.Count - 1, false, false, false, false, false)));
                continue;
            }
            comps.AddRange(c);
            last = i;
        }
        Flush();
        return items;
    }

    // Splits a run into numbers: "twenty twenty four" → 20, 24; "сто двадцать пятого" → 125th.
    private static List<NumValue> Parse(List<NumComp> c)
    {
        var values = new List<NumValue>();
        int i = 0;
        while (i < c.Count)
        {
            int lo = i;
            long total = 0, cur = 0, scale = long.MaxValue;
            var last = NumCls.Sep;
            bool ord = false;
            for (; i < c.Count && !ord; i++)
            {
                var e = c[i].Entry;
                bool start = i == lo;
                bool fits = e.Cls switch
                {
                    NumCls.Zero or NumCls.Oh => start,
                    NumCls.Unit => start || last is NumCls.Tens or NumCls.Hundreds or NumCls.HundredWord or NumCls.Scale or NumCls.And,
                    NumCls.Teen or NumCls.Tens => start || last is NumCls.Hundreds or NumCls.HundredWord or NumCls.Scale or NumCls.And,
                    NumCls.Hundreds => start || last is NumCls.Scale,
                    NumCls.HundredWord => last is NumCls.Unit or NumCls.Teen or NumCls.Tens && cur < 100,
                    NumCls.Scale => (start ? e.Bare : last is not (NumCls.Scale or NumCls.And or NumCls.Zero or NumCls.Oh)) && e.Value < scale,
                    NumCls.And => last is NumCls.HundredWord or NumCls.Scale,
                    _ => false,
                };
                if (!fits) break;
                if (e.Cls == NumCls.HundredWord) cur *= 100;
                else if (e.Cls == NumCls.Scale) { total += Math.Max(cur, 1) * e.Value; cur = 0; scale = e.Value; }
                else cur += e.Value;
                last = e.Cls;
                ord = e.Ordinal;
            }
            while (i > lo && c[i - 1].Entry.Cls == NumCls.And) i--;
            if (i == lo) { i++; continue; }
            var first = c[lo].Entry;
            bool single = i - lo == 1;
            values.Add(new NumValue(total + cur, lo, i - 1, ord, first.Cls == NumCls.Zero, first.Cls == NumCls.Oh,
                single, single && first.Weak));
        }
        return values;
    }

    // Следующее число той же серии сразу за этим.
    private Item? After(List<Item> items, int k) =>
        k + 1 < items.Count && items[k + 1].Run == items[k].Run && items[k + 1].A == Next(items[k].B) ? items[k + 1] : null;

    // Следующее число сразу за словом w.
    private Item? AfterWord(List<Item> items, int k, int w) =>
        w >= 0 && k + 1 < items.Count && items[k + 1].A == Next(w) && items[k + 1].Run.En == items[k].Run.En ? items[k + 1] : null;

    private static string Digits(NumValue v) => v.Zero || v.Oh ? "0" : v.Value.ToString(CultureInfo.InvariantCulture);

    // Groups of five digits and more: "12,500" in English, "12 500" (no-break space) in Russian.
    private static string Fmt(long v, bool en) => v < 10000
        ? v.ToString(CultureInfo.InvariantCulture)
        : v.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", en ? "," : "\u00A0");

    // "plus seven nine one six …", "my number is five five five one two three four"
    private int Phone(List<Item> items, int k)
    {
        int a = items[k].A, plus = PrevWord(a);
        bool isPlus = plus >= 0 && NumLexicon.PlusWords.Contains(toks[plus].Key);
        bool near = false;
        for (int w = plus, n = 0; w >= 0 && n < 3 && !near; w = PrevWord(w), n++)
            near = NumLexicon.PhoneWords.Contains(toks[w].Key);
        if (!isPlus && !near) return -1;
        var groups = new List<string>();
        int m = k, digits = 0;
        bool digit = false;
        for (var it = items[k]; ; it = items[++m])
        {
            if (it.V.Ordinal) return -1;
            var d = Digits(it.V);
            if (d.Length == 1 && it.V.Single && digit) groups[^1] += d;
            else groups.Add(d);
            digit = d.Length == 1 && it.V.Single;
            digits += d.Length;
            if (After(items, m) is null) break;
        }
        if (m == k || digits < 5 || !Put(isPlus ? plus : a, items[m].B, (isPlus ? "+" : "") + string.Join(" ", groups)))
            return -1;
        Tally.Add(K.Phone);
        return m;
    }

    private static bool Day(NumValue v, int month) => !v.Zero && !v.Oh && v.Value >= 1 && v.Value <= NumLexicon.MonthDays[month - 1];

    // "twenty twenty four", "nineteen oh five", "two thousand ten"; 0 when the numbers at k are no year.
    private int Year(List<Item> items, int k, out int end)
    {
        end = k;
        var v = items[k].V;
        if (v.Ordinal) return 0;
        if (v.Value is >= 1000 and <= 2999) return (int)v.Value;
        if (v.Value is < 15 or > 20 || After(items, k) is not { } b || b.V.Ordinal) return 0;
        end = k + 1;
        if ((b.V.Oh || b.V.Zero) && After(items, k + 1) is { V: { Single: true, Ordinal: false, Value: >= 1 and <= 9 } } c)
        {
            end = k + 2;
            return (int)(v.Value * 100 + c.V.Value);
        }
        return b.V.Value is >= 10 and <= 99 ? (int)(v.Value * 100 + b.V.Value) : 0;
    }

    private int Date(List<Item> items, int k)
    {
        var it = items[k];
        var v = it.V;
        int p = PrevWord(it.A), n = NextWord(it.B);
        int end;
        if (it.Run.En)
        {
            bool afterMonth = p >= 0 && toks[p].Cap && NumLexicon.EnMonths.ContainsKey(toks[p].Key);
            bool day = afterMonth && Day(v, NumLexicon.EnMonths[toks[p].Key]);
            // "March fifteenth, twenty twenty four" → "March 15, 2024", the comma dictated or not
            bool yearNext = After(items, k) is not null
                || Next(it.B) is var comma and >= 0 && toks[comma].Text == "," && k + 1 < items.Count && items[k + 1].A == Next(comma);
            if (day && yearNext && Year(items, k + 1, out end) is > 0 and var y)
                return Put(it.A, items[end].B, $"{v.Value}, {y}") ? Dated(end) : -1;
            // "March twenty twenty four", "in nineteen eighty four"
            if ((afterMonth || NumLexicon.YearPreps.Contains(Key(p))) && Year(items, k, out end) is > 0 and var year)
                return Put(it.A, items[end].B, year.ToString(CultureInfo.InvariantCulture)) ? Dated(end) : -1;
            if (day) return Put(it.A, it.B, Digits(v)) ? Dated(k) : -1;
            // "the fifth of March"
            int monthWord = NextWord(n);
            if (v.Ordinal && Key(n) == "of" && monthWord >= 0 && toks[monthWord].Cap && NumLexicon.EnMonths.TryGetValue(toks[monthWord].Key, out int month)
                && Day(v, month))
                return Put(it.A, it.B, Ordinal(it)) ? Dated(k) : -1;
            return -1;
        }
        // "пятого марта две тысячи двадцать четвертого года" → "5 марта 2024 года"
        if (n >= 0 && NumLexicon.RuMonths.TryGetValue(toks[n].Key, out int rm) && Day(v, rm))
        {
            if (!Put(it.A, it.B, v.Value.ToString(CultureInfo.InvariantCulture))) return -1;
            if (AfterWord(items, k, n) is { V.Value: >= 1000 and <= 2999 } y && Put(y.A, y.B, Digits(y.V))) return Dated(k + 1);
            return Dated(k);
        }
        // "пятого числа", "в две тысячи двадцать четвертом году"
        var nk = Key(n);
        bool dayWord = NumLexicon.RuDayWords.Contains(nk) && Day(v, 1);
        bool yearWord = NumLexicon.RuYearWords.Contains(nk) && v.Value >= 1000;
        // "с пятого по десятое марта": the first day takes the month of the second.
        bool linked = NumLexicon.DateLinksRU.Contains(nk) && Day(v, 1) && AfterWord(items, k, n) is { } d
            && NumLexicon.RuMonths.TryGetValue(Key(NextWord(d.B)), out int lm) && Day(d.V, lm);
        if (v.Ordinal && (dayWord || yearWord) || linked)
            return Put(it.A, it.B, Digits(v)) ? Dated(k) : -1;
        return -1;
    }

    // "it was twenty twenty four": an English year said in two halves, with no month or
    // preposition before it, unless a counted word follows ("twenty thirty people").
    private int BareYear(List<Item> items, int k)
    {
        var it = items[k];
        if (!it.Run.En || it.V.Ordinal || it.V.Value is not (19 or 20)) return -1;
        int year = Year(items, k, out int end);
        if (year <= 0 || end == k || Counts(Key(NextWord(items[end].B)), true)) return -1;
        return Put(it.A, items[end].B, year.ToString(CultureInfo.InvariantCulture)) ? Dated(end) : -1;
    }

    private int Dated(int k)
    {
        Tally.Add(K.Date);
        return k;
    }

    // "at five thirty" → "at 5:30", "в семь утра" → "в 7 утра"
    private int Time(List<Item> items, int k)
    {
        var it = items[k];
        var v = it.V;
        if (v.Ordinal || v.Value > 24) return -1;
        var pk = Key(PrevWord(it.A));
        if (it.Run.En ? !NumLexicon.EnTimePreps.Contains(pk) : !NumLexicon.RuTimePreps.Contains(pk) && !NumLexicon.RuTimeFrom.Contains(pk))
            return -1;
        if (After(items, k) is { } m)
        {
            string? mm = null;
            int end = k + 1;
            if ((m.V.Oh || m.V.Zero) && After(items, k + 1) is { V: { Single: true, Ordinal: false, Value: <= 9 } } d)
            {
                mm = "0" + Digits(d.V);
                end = k + 2;
            }
            else if (!m.V.Ordinal && !m.V.Zero && !m.V.Oh && m.V.Value is >= 10 and <= 59) mm = Digits(m.V);
            if (mm != null)
                return Put(it.A, items[end].B, Digits(v) + ":" + mm) ? Timed(end) : -1;
        }
        int n = NextWord(it.B);
        var nk = Key(n);
        bool word = it.Run.En
            ? NumLexicon.EnTimeAfter.Contains(nk) || nk == "in" && NumLexicon.EnDayParts.Contains(Key(NextWord(NextWord(n))))
            : NumLexicon.RuHourWords.Contains(nk) || NumLexicon.RuTimeOfDay.Contains(nk) || NumLexicon.RuTimeEnd.Contains(nk);
        return word && Put(it.A, it.B, Digits(v)) ? Timed(k) : -1;
    }

    private int Timed(int k)
    {
        Tally.Add(K.Time);
        return k;
    }

    // Русский порядковый суффикс по окончанию слова: "первого" → "го".
    private static readonly (string End, string Suffix)[] RuEndings =
    [
        ("ого", "го"), ("его", "го"), ("ому", "му"), ("ему", "му"), ("ыми", "ми"), ("ими", "ми"), ("ых", "х"), ("их", "х"),
        ("ым", "м"), ("им", "м"), ("ом", "м"), ("ем", "м"), ("ая", "я"), ("ья", "я"), ("ую", "ю"), ("ью", "ю"),
        ("ое", "е"), ("ые", "е"), ("ье", "е"), ("ьи", "и"), ("ый", "й"), ("ий", "й"), ("ой", "й"), ("ей", "й"),
    ];

    // "twenty first" → "21st", "двадцать первого" → "21-го"
    private string Ordinal(Item it)
    {
        var digits = Fmt(it.V.Value, it.Run.En);
        if (!it.Run.En)
        {
            var key = toks[it.B].Key;
            return digits + "-" + RuEndings.FirstOrDefault(e => key.EndsWith(e.End, StringComparison.Ordinal)).Suffix;
        }
        var v = it.V.Value;
        return digits + (v % 100 is >= 11 and <= 13 ? "th" : (v % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });
    }

    // Знаменатель дробного слова: "half" 2, "thirds" 3, "четверти" 4.
    private static long Denominator(string key)
    {
        if (key.StartsWith("half", StringComparison.Ordinal) || key.StartsWith("halv", StringComparison.Ordinal)
            || key.StartsWith("половин", StringComparison.Ordinal)) return 2;
        if (key.StartsWith("трет", StringComparison.Ordinal)) return 3;
        if (key.StartsWith("quarter", StringComparison.Ordinal) || key.StartsWith("четверт", StringComparison.Ordinal)) return 4;
        return NumLexicon.EnEntry(key[..^1])?.Value ?? 0;
    }

    // "cats", not "this" or "glass".
    private static bool Plural(string w) => w.Length > 3 && w.EndsWith('s') && !w.EndsWith("ss", StringComparison.Ordinal)
        && !w.EndsWith("us", StringComparison.Ordinal) && !NumLexicon.NotPlural.Contains(w);

    // Слово после числа, с которым число пишется цифрами: проценты, деньги, единицы, счётное.
    private static bool Counts(string w, bool isEn) =>
        (isEn ? NumLexicon.EnPercent : NumLexicon.RuPercent).Contains(w) || isEn && NumLexicon.EnSymbol.ContainsKey(w)
        || (isEn ? NumLexicon.EnCurrency : NumLexicon.RuCurrency).Contains(w)
        || (isEn ? NumLexicon.EnUnits : NumLexicon.RuUnits).Contains(w) || NumLexicon.CountNouns.Contains(w) || isEn && Plural(w);

    // A number with what follows it: decimals, fractions, ranges, percent, money, units, labels.
    private int Plain(List<Item> items, int k)
    {
        var it = items[k];
        var v = it.V;
        bool isEn = it.Run.En, ctx = it.Force;
        long value = v.Value;
        var kind = K.Number;
        int p = PrevWord(it.A), end = it.B, last = k;
        var pk = Key(p);

        // "from five to ten", "от пяти до десяти", "two or three million" → "2000000 or 3000000"
        int link = NextWord(it.B);
        if (!v.Ordinal && AfterWord(items, k, link) is { Force: false, V.Ordinal: false } to)
        {
            var lk = toks[link].Key;
            var s = to.Run.Comps[to.V.Hi].Entry;
            bool scaled = NumLexicon.ScaleLinks.Contains(lk) && s.Cls == NumCls.Scale && value < s.Value
                && !it.Run.Comps.Skip(v.Lo).Take(v.Hi - v.Lo + 1).Any(c => c.Entry.Cls == NumCls.Scale);
            bool bothSmall = v.Single && value < 10 && to.V.Single && to.V.Value < 10;
            bool range = isEn ? pk == "from" && lk == "to"
                : NumLexicon.RangeFromRU.Contains(pk) && NumLexicon.RangeToRU.Contains(lk);
            if (range || scaled || NumLexicon.ScaleLinks.Contains(lk) && !v.Zero && !to.V.Zero
                && (!bothSmall || Counts(Key(NextWord(to.B)), isEn)))
            {
                if (scaled) value *= s.Value;
                ctx = true;
                kind = K.Range;
                to.Force = to.Silent = true;
            }
        }

        var text = Fmt(value, isEn);
        int n = NextWord(end);
        var nk = Key(n);
        if (!v.Ordinal && !v.Oh)
        {
            // "two and a half" → 2.5, "три с половиной" → 3,5
            int f = isEn ? (nk == "and" && Key(NextWord(n)) == "a" ? NextWord(NextWord(n)) : -1)
                : (nk is "с" or "со" ? NextWord(n) : -1);
            var tail = Key(f) switch { "half" => ".5", "quarter" => ".25", "половиной" => ",5", "четвертью" => ",25", _ => null };
            if (tail != null)
            {
                text += tail;
                end = f;
                kind = kind == K.Range ? kind : K.Decimal;
                ctx = true;
            }
            // "three quarters" → 3/4, "две трети" → 2/3
            else if (n >= 0 && toks[n].Latin == isEn && Entry(isEn, nk) is { Fraction: true } && value > 0 && Denominator(nk) is > 0 and var den)
            {
                text += "/" + den;
                end = n;
                kind = K.Decimal;
                ctx = true;
            }
            // "three dot one four" → 3.14, "version two dot one dot three" → 2.1.3
            else
            {
                var dotted = Digits(v);
                int dots = 0;
                for (int d = n; d >= 0 && NumLexicon.DecimalWords.Contains(toks[d].Key) && AfterWord(items, last, d) is not null; d = NextWord(end))
                {
                    dotted += ".";
                    for (last++; ; last++)
                    {
                        var x = items[last];
                        // "two point five million" → "2.5 million": the scale word stays a word, as after "and a half".
                        bool scaled = x.V.Hi > x.V.Lo && x.Run.Comps[x.V.Hi].Entry.Cls == NumCls.Scale;
                        dotted += scaled ? (x.V.Value / x.Run.Comps[x.V.Hi].Entry.Value).ToString(CultureInfo.InvariantCulture) : Digits(x.V);
                        end = x.Run.Comps[scaled ? x.V.Hi - 1 : x.V.Hi].Tok;
                        if (scaled || x.V.Ordinal || After(items, last) is null) break;
                    }
                    dots++;
                }
                if (dots > 0)
                {
                    text = dotted;
                    kind = dots == 1 && !NumLexicon.VersionWords.Contains(pk) ? K.Decimal : K.Number;
                    ctx = true;
                }
            }
        }

        n = NextWord(end);
        // An ordinal takes no percent, sum or unit: "the fifth kilometer" stays an ordinal.
        nk = v.Ordinal ? "" : Key(n);
        int upto = end;
        var suffix = K.Number;
        if ((isEn ? NumLexicon.EnPercent : NumLexicon.RuPercent).Contains(nk))
        {
            text += "%";
            upto = n;
            suffix = K.Percent;
        }
        else if (isEn && NumLexicon.EnSymbol.TryGetValue(nk, out var symbol))
        {
            // "$2.5" reads "$2.50".
            text = symbol + text + (text.Length > 1 && text[^2] == '.' ? "0" : "");
            upto = n;
            suffix = K.Money;
            // "twenty dollars and fifty cents" → "$20.50"
            int c0 = Key(NextWord(n)) == "and" ? NextWord(n) : n;
            if (AfterWord(items, last, c0) is { V: { Ordinal: false, Value: >= 1 and <= 99 } } cents
                && Key(NextWord(cents.B)) is "cent" or "cents")
            {
                text += "." + cents.V.Value.ToString("00", CultureInfo.InvariantCulture);
                upto = NextWord(cents.B);
                last++;
            }
        }
        else if ((isEn ? NumLexicon.EnCurrency : NumLexicon.RuCurrency).Contains(nk))
        {
            suffix = K.Money;
            // "двадцать рублей пятьдесят копеек": the kopecks count with the roubles.
            if (AfterWord(items, last, n) is { V.Value: < 100 } minor
                && (isEn ? NumLexicon.EnCurrency : NumLexicon.RuCurrency).Contains(Key(NextWord(minor.B))))
                minor.Force = minor.Silent = true;
        }
        else if ((isEn ? NumLexicon.EnUnits : NumLexicon.RuUnits).Contains(nk)) suffix = K.Measure;
        else if (NumLexicon.CountNouns.Contains(nk) || isEn && Plural(nk)) ctx = true;
        if (suffix != K.Number)
        {
            ctx = true;
            if (kind != K.Range) kind = suffix;
        }
        // "page five", "version three"; an ordinal after such a word stays a word ("at first").
        if (!v.Ordinal && (isEn && NumLexicon.DigitLabels.Contains(pk) || NumLexicon.VersionWords.Contains(pk)) && !NumLexicon.LabelStops.Contains(nk))
        {
            ctx = true;
            // Digits said one by one make one number: "at one two three Main Street" → "at 123".
            if (text.Length == 1 && v.Single)
                for (; After(items, last) is { V: { Single: true, Ordinal: false } } d && Digits(d.V).Length == 1; last++)
                {
                    text += Digits(d.V);
                    upto = d.B;
                }
        }
        // A lone "тысяча" or "миллион" is a word until something counts it, as a small number is;
        // "сорока" is a number only after a preposition ("около сорока") or a counted word.
        bool small = v.Single && (value < 10 || v.Oh || it.Run.Comps[v.Lo].Entry.Cls == NumCls.Scale);
        if (!ctx && (small || v.Weak && !NumLexicon.RuPreps.Contains(pk))) return k;
        if (v.Ordinal) text = Ordinal(it);
        if (Put(it.A, upto, text) && !it.Silent) Tally.Add(kind);
        return last;
    }
}
