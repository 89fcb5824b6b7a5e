using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnerex.Core.Text;

/// <summary>
/// Runs the commands on the text.
/// </summary>
internal sealed partial class FlowText
{
    static HashSet<string> ClauseOpeners =>
        clauseOpeners ??= [.. Bound.Concat(RuDeterminers).Concat(PersonalPronouns),
            .. W("меня тебя его ее нас вас их все всем всех всего вот ладно да нет так давай давайте пожалуйста спасибо привет где\nкогда как кто почему зачем куда сколько нужно надо можно нельзя пора")];

    /// <summary>
    /// Is x the subject of this verb phrase rather than its object?
    /// </summary>
    bool Subject(int x, int r)
    {
        // A word that may itself be a verb is never taken as the subject.
        if (MayBeVerb(t[x].Key)) return false;

        // walk back to the start of the sentence, at most four words
        int lo = x; int n = 1;
        while (WordBefore(lo) is { } below)
        {
            // n counts x itself, so at most three words may precede it in its sentence; a longer
            // run means x is not the subject.
            if (++n > 4) return false;
            lo = below;
        }
        if (!SentenceStart(lo)) return false;
        // Every word before x must be Cyrillic and a determiner or adjective. The only exception
        // is "и", "а" or "но" as the very first word.
        for (int i = lo; i != x;)
        {
            var k = t[i].Key;
            if (!t[i].Cyrillic || (!(i == lo && (k == "и" || k == "а" || k == "но")) &&
                                   !RuDeterminers.Contains(k) && !IsAdjective(k)))
                return false;
            if (WordAfter(i) is not { } after) return false;
            i = after;
        }

        // what comes after the verb phrase
        if (WordAfter(r) is { } i2)
        {
            var k = t[i2].Key;
            if (IsAddress(k) || t[i2].Cyrillic && t[i2].StartsUpper ||
                ClauseOpeners.Contains(k))
                return false;
            // A word of four or more letters in -у or -ю after the phrase rules out the subject
            // reading. A word in -ем or -им does so only when it is not a frequent word.
            if (t[i2].Cyrillic && Chars.Count(k) >= 4 &&
                (k.EndsWith('у') || k.EndsWith('ю') ||
                 (k.EndsWith("ем", StringComparison.Ordinal) || k.EndsWith("им", StringComparison.Ordinal)) &&
                 !FrequentWords.ContainsLowercase(k)))
                return false;

            // A subject pronoun later in the text means x is not the subject.
            int j = i2;
            while (WordAfter(j) is { } ah)
            {
                if (SubjectPronouns.Contains(t[ah].Key) && PersonalPronouns.Contains(t[ah].Key))
                    return false;
                j = ah;
            }
        }

        return true;
    }

    /// <summary>
    /// Words in Doubled and DoubledEnglish are removed from this set, so a word that may be said
    /// twice on purpose is never dropped.
    /// </summary>
    static HashSet<string> Stutters => stutters ??= [.. Bound.Concat(W(
        "во со ко об обо без при про над под через из-за же бы ли ни мне меня тебе тебя его ее их им нам нас вам вас мой\nмоя мое мои наш наша наше наши твой твоя этот эта эти который которая которое которые чтобы если\nan this these those me him us them our their its if as from into about be been have has would could should i'm\ni'll it's we're don't")).Except(Doubled).Except(DoubledEnglish)];

    /// <summary>
    /// Removes accidental doubling: "я я".
    ///
    /// Only words in Stutters are dropped, and only when the repeat is written in
    /// lower case or is "I".
    /// </summary>
    public void DropStutters()
    {
        int i = 0;
        // Room is needed for a word, a separator and a second word.
        while (i + 2 < t.Count)
        {
            var a = t[i];
            var b = t[i + 2];
            // The two words must be split by exactly one plain space and share the Cyrillic flag,
            // so a line break, a double space or a Latin look-alike keeps both words.
            if (a.Kind == TokenKind.Word && b.Kind == TokenKind.Word &&
                Applies(in a) && Applies(in b) &&
                t[i + 1].Kind == TokenKind.Space && t[i + 1].Text == " " &&
                a.Key == b.Key && a.Cyrillic == b.Cyrillic &&
                Stutters.Contains(a.Key) &&
                (b.Text == "I" || Chars.IsLower(Chars.First(b.Text))))
            {
                // Stays at i after a removal so that a third repeat, as in "я я я", is compared
                // with the same first word again.
                t.RemoveRange(i + 1, i + 3);
                Edited = true;
                continue;
            }
            i++;
        }
    }

    static Command Mark(string[] w, string m, Gender g) => new Command(w, ActionKind.Mark, g, m, 0, false, false);

    static Command Line(string[] w, int n, Gender g) => new Command(w, ActionKind.Newline, g, "", n, false, false);

    static Command Open(string[] w, string q) => new Command(w, ActionKind.Open, Gender.None, q, 0, false, false);

    static Command Close(string[] w, string q) => new Command(w, ActionKind.Close, Gender.None, q, 0, false, false);

    static Command Back(string[] w, bool needsMore, bool request) =>
        new Command(w, ActionKind.Backtrack, Gender.None, "", 0, needsMore, request);

    /// <summary>
    /// Suffixes are compared ordinally, so case and culture play no part.
    /// </summary>
    static bool Ends(string w, params string[] suffixes) => suffixes.Any(s => w.EndsWith(s, StringComparison.Ordinal));

    static bool Agrees(string word, Gender gender) => gender switch
    {
        Gender.Feminine => Ends(word, "ая", "яя"),
        Gender.Masculine => Ends(word, "ый", "ий", "ой"),
        Gender.Neuter => Ends(word, "ое", "ее"),
        _ => false,
    };

    /// <summary>Past tense forms of the gender: "сказала", "сказал", "сказало".</summary>
    static bool PastAgrees(string word, Gender gender) => gender switch
    {
        Gender.Feminine => Ends(word, "ла", "лась"),
        Gender.Masculine => Ends(word, "л", "лся"),
        Gender.Neuter => Ends(word, "ло", "лось"),
        _ => false,
    };

    /// <summary>
    /// Does the word read as a past or short-form predicate of the gender:
    /// "пропала", "занята", "исчезло".
    /// </summary>
    static bool PredicateAgrees(string word, Gender gender) => gender switch
    {
        Gender.Feminine =>
            Ends(word, "лась") || (word.EndsWith("ла", StringComparison.Ordinal) && !NotPast.Contains(word))
            || (Chars.Count(word) >= 5 && Ends(word, "ена", "ана", "яна", "ита", "ыта"))
            || word == "занята" || word == "взята" || word == "снята" || word == "принята",
        Gender.Neuter =>
            Ends(word, "лось") || word == "стало" || word == "пропало" || word == "исчезло"
            || (Chars.Count(word) >= 5 && Ends(word, "ено", "ано", "яно", "ито", "ыто", "ято")),
        Gender.Masculine => Ends(word, "лся")
            || word is "стал" or "пропал" or "исчез" or "забыт" or "пропущен" or "добавлен" or "поставлен" or "потерян",
        _ => false,
    };

    static bool IsModifier(string w) =>
        RuDeterminers.Contains(w)
        || (Chars.Count(w) >= 4 && !ClauseAdverbs.Contains(w) && Ends(w, ModifierEndings));

    /// <summary>
    /// Indices of the words before w, in reading order; empty when w opens its clause.
    /// </summary>
    List<int> ClauseWords(int w)
    {
        var r = new List<int>();
        int k = w;
        while (WordBefore(k) is { } l) { r.Add(l); k = l; }
        r.Reverse();
        return r;
    }

    bool PredicateBinds(int w, Gender gender)
    {
        if (!PredicateAgrees(t[w].Key, gender)) return false;
        var before = ClauseWords(w);
        // A preposition or modifier right before the form ties it into a phrase, so it cannot be
        // the predicate.
        if (before.Count > 0 && (Prepositions.Contains(t[before[^1]].Key) || IsModifier(t[before[^1]].Key))) return false;

        bool preposition = false;
        foreach (int p in before)
        {
            var k = t[p].Key;
            if (Prepositions.Contains(k)) { preposition = true; continue; }
            if (SubjectPronouns.Contains(k)) return false;
            // Before the first preposition only clause adverbs and "-то" words may stand; after it
            // any word is allowed.
            if (!preposition && !ClauseAdverbs.Contains(k) && !k.EndsWith("-то", StringComparison.Ordinal))
            {
                // A word in -о may stand before a predicate that is not neuter.
                if (gender == Gender.Neuter || !k.EndsWith('о')) return false;
            }
        }
        return true;
    }

    static bool OpensWithVerb(string w) =>
        w is "будет" or "будем" or "может" or "можем" or "будут" or "буду" or "могу"
        || (Chars.Count(w) >= 4 && w.EndsWith("мся", StringComparison.Ordinal))
        || (Chars.Count(w) >= 3 && Ends(w, "л", "ла", "ло", "ли") && !NotPast.Contains(w));

    /// <summary>Does the word close a short clause of its own: "может быть", "вот именно", "я тут".</summary>
    bool EndsClause(int w)
    {
        var k = t[w].Key;
        if (k != "быть" && k != "именно" && k != "здесь" && k != "тут" && k != "там" && k != "лучше") return false;
        var before = ClauseWords(w);
        bool and = before.Count > 0 && t[before[0]].Key is "и" or "а" or "но";
        if (and) before.RemoveAt(0);
        switch (k)
        {
            case "быть":
                // "может быть" and "вот именно" close a clause only when nothing but an optional
                // conjunction precedes them.
                return before.Count == 1 && t[before[0]].Key == "может";
            case "именно":
                return before.Count == 1 && t[before[0]].Key == "вот";
        }
        if (before.Count == 0 || before.Any(p => RemarkWords.Contains(t[p].Key))) return false;
        var p0 = before[0];
        // For "здесь", "тут", "там" and "лучше", a clause led by a personal pronoun may have up to
        // three words, e.g. "я тут" or "а мы там".
        if (PersonalPronouns.Contains(t[p0].Key)) return before.Count <= 3;
        // Otherwise the word must follow a single opening verb form, e.g. "будем здесь".
        return before.Count == 1 && OpensWithVerb(t[p0].Key);
    }

    static bool IsNumeral(in Token tok) =>
        tok.Kind == TokenKind.Word && (Chars.Of(tok.Key).All(Chars.IsNumber) || NumberWords.Contains(tok.Key));

    static bool IsPause(in Token tok) =>
        tok.Kind == TokenKind.Mark && (tok.IsTerminal || tok.IsSoft || tok.Key is ";" or ":" or "–" or "—" or "-");

    /// <summary>
    /// A command is bucketed under its first word, which is what the work loop asks by
    /// position. Longer phrases are tried first.
    /// </summary>
    static Dictionary<string, Command[]> CommandsByFirst =>
        commandsByFirst ??= (RuCommands.Concat(EnCommands)).GroupBy(c => c.Words[0])
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.Words.Length).ToArray());

    /// <summary>
    /// Applies the commands. Each phrase found is checked against its context before
    /// it is performed.
    /// </summary>
    public void Commands()
    {
        int k = 0;
        while (k < t.Count)
        {
            if (t[k].Kind != TokenKind.Word || !Applies(in t[k]) || !CommandsByFirst.TryGetValue(t[k].Key, out var bucket))
            {
                k++;
                continue;
            }
            int? skip = null;
            foreach (var c in bucket)
            {
                int? b = Phrase(c.Words, k);
                // Phrase returns the index of the last matched word, or null when the words do not
                // follow from k.
                if (b is not { } last || !Allowed(c, k, last)) continue;
                skip = Perform(c, k, last);
                break;
            }
            // Perform returns where to resume. If no command in the bucket is accepted, scanning
            // moves on by one token.
            k = skip ?? k + 1;
        }
    }

    /// <summary>
    /// Is there no word or literal after b on its line?
    /// </summary>
    bool OnlyCommandOnLine(int b)
    {
        for (int k = b + 1; k < t.Count && t[k].Kind != TokenKind.Newline; k++)
            if (t[k].Kind is TokenKind.Word or TokenKind.Literal) return false;
        return true;
    }

    bool Allowed(Command c, int a, int b)
    {
        int? p = Prev(a);
        int? n = Next(b);
        bool cyrillic = t[a].Cyrillic;

        if (WordBefore(a) is { } l)
        {
            var k = t[l].Key;

            // A word the command binds to keeps it as prose, unless that word ends a
            // clause or is "am" after a number.
            bool afterNumber = k == "am" && WordBefore(l) is { } lx && IsNumeral(t[lx]);
            if (BindsBefore.Contains(k) && !EndsClause(l) && !afterNumber)
                return false;

            // A Russian adjective or predicate before the command agrees with it as a word.
            if (cyrillic && Agrees(k, c.Gender)) return false;
            if (cyrillic && (t[l].AllLower || SentenceStart(l)) && PredicateBinds(l, c.Gender)) return false;

            if (!cyrillic)
            {
                if (Determiners.Contains(k)) return false;
                // A determiner two words back binds the command, unless a backtrack follows a value that is not a name.
                bool meansPerson = c.Kind == ActionKind.Backtrack && Value(l) is { } v0 && v0 != ValueKind.Name;
                if (WordBefore(l) is { } l2 && Determiners.Contains(t[l2].Key) && !meansPerson) return false;
            }
        }
        // A command right after an opening quote or bracket is kept as a quoted word.
        if (Prev(a) is { } ll && t[ll].IsOpening) return false;

        // A verb that takes an object, up to six words back, makes the phrase its object.
        if (c.Kind != ActionKind.Backtrack)
            for (int j = a, i = 0; WordBefore(j) is { } lb && i < 6; j = lb, i++)
                if (TakesObject.Contains(t[lb].Key)) return false;

        if (c.Kind is ActionKind.Mark or ActionKind.Newline && WordAfter(b) is { } ln)
        {
            var k = t[ln].Key;
            if (BindsAfter.Contains(k)) return false;
            if (cyrillic && (Agrees(k, c.Gender) || PastAgrees(k, c.Gender))) return false;
        }

        switch (c.Kind)
        {
            // Between two numbers the word belongs to the number: "три запятая четыре".
            case ActionKind.Mark:
                if (c.Value is "," or "." && WordBefore(a) is { } l14 && WordAfter(b) is { } ln14 &&
                    IsNumeral(t[l14]) && IsNumeral(t[ln14]))
                    return false;
                // When a "?" or "!" already follows and a word stands before, any other spoken
                // mark is kept as a word.
                if (c.Value is not ("?" or "!") && WordBefore(a) is not null && Next(b) is { } l19 && t[l19].Key is "?" or "!")
                    return false;
                if (c.Words is ["period"] && WordBefore(a) is { } l0 && PeriodBefore.Contains(t[l0].Key)) return false;
                if (c.Words is ["period"] && WordAfter(b) is { } l20 && PeriodAfter.Contains(t[l20].Key)) return false;
                // At the start of the text or of a line, a mark command is accepted only when
                // nothing else is said on that line.
                if (p is not { } pa || t[pa].Kind == TokenKind.Newline) return OnlyCommandOnLine(b);
                break;
            case ActionKind.Newline:
                // A lower-case noun form after a gendered command goes with it.
                if (cyrillic && c.Gender != Gender.None && WordAfter(b) is { } ln15 && t[ln15].AllLower &&
                    Ends(t[ln15].Key, "а", "я", "ы", "и") && !FrequentWords.Contains(t[ln15].Key)) return false;
                // A phrase starting with "с" after a word needs a word to follow it.
                if (c.Words[0] == "с" && WordBefore(a) is not null && WordAfter(b) is null) return false;
                break;
            case ActionKind.Open:
                // An opening mark needs something to open: a word after it, or a word, literal or
                // replaceable token right next to it.
                if (WordAfter(b) is null &&
                    !(n is { } nz && (t[nz].Kind is TokenKind.Word or TokenKind.Literal || t[nz].IsReplaceable)))
                    return false;
                break;
            case ActionKind.Close:
                // A closing mark needs something before it on the same line.
                if (p is not { } lt || t[lt].Kind == TokenKind.Newline) return false;
                break;
            case ActionKind.Backtrack:
                if (p is not { } e) return false;

                // A command not set off by a pause is judged on its own.
                if (IsBare(a, b)) return BareBacktrack(c, a, b);

                // A polite word before the command makes it a reply.
                if (AfterPolite(a)) return false;

                if (TakenBack(a) is not { } back) return false;
                // True when the token before the command does not end a sentence, so the command
                // interrupts an open sentence.
                var punct = !t[e].IsTerminal;

                var correction = Correction(b);
                if (correction is { } said && RequestTail.Contains(t[said.First].Key)) return false;

                // A phrase that needs more must follow an open sentence and have a correction after it.
                if (c.NeedsMore && (!punct || correction is null)) return false;

                // A request needs what follows it to restart what it takes back.
                if (c.Request)
                {
                    // After a closed question a request is never accepted.
                    if (!punct && t[e].Key == "?") return false;
                    // A correction is preferred. When the sentence before is closed, the next
                    // sentence stands in for it.
                    var next = correction ?? (!punct ? NextSentence(b) : null);
                    if (next is { } nx)
                    {
                        if (RequestTail.Contains(t[nx.First].Key)) return false;
                        if (Restart(back, nx, punct) is null)
                            return false;
                    }
                    else if (punct) return false;
                }

                // Something must be left outside the range taken back.
                var r = BacktrackRange(a, b, back, c.Request);
                for (int k = 0; k < r.Lo; k++) if (IsContent(k)) return true;
                for (int k = r.Hi; k < t.Count; k++) if (IsContent(k)) return true;
                return false;
        }

        return true;
    }

    /// <summary>
    /// Is the word right before a, past spaces and line breaks, one of the polite words?
    /// </summary>
    bool AfterPolite(int a)
    {
        // Only spaces and line breaks are skipped, so a comma between the polite word and the
        // command breaks the link.
        int i = a - 1;
        while (i >= 0 && t[i].Kind is TokenKind.Space or TokenKind.Newline) i--;
        return i >= 0 && t[i].Kind == TokenKind.Word && PoliteBefore.Contains(t[i].Key);
    }

    /// <summary>Is the word at k a document word, or one starting with a document stem?</summary>
    bool DocNoun(int k)
    {
        var w = t[k].Key;
        return t[k].Kind == TokenKind.Word && (DocWords.Contains(w) || DocStems.Any(s => w.StartsWith(s, StringComparison.Ordinal)));
    }

    static bool IsPreposition(string w) => Prepositions.Contains(w) || EnPrepositions.Contains(w);

    /// <summary>Is the command between a..b not set off by a pause before it?</summary>
    bool IsBare(int a, int b)
    {
        if (Prev(a) is not { } k) return false;
        int? n = Next(b);
        // A comma or dash before the command and a lower-case ellipsis after it still make it
        // bare, since both only end a clause.
        if (n is { } nn && SoftEllipsis(nn) && BarePause(k)) return true;
        // A pause before the command counts only when the command ends the text or is followed by
        // a mark or a line break; "..., скажем так, дальше" is bare.
        bool pause = IsPause(t[k]) && (n is not { } m || t[m].Kind == TokenKind.Mark || t[m].Kind == TokenKind.Newline);
        return !pause;
    }

    /// <summary>
    /// An ellipsis followed by a lower-case word only pauses; the sentence runs on.
    /// </summary>
    bool SoftEllipsis(int k) => t[k].IsEllipsis && Next(k) is { } n && t[n].Kind == TokenKind.Word && t[n].AllLower;

    /// <summary>Punctuation that ends a clause rather than a sentence: a comma, a dash,
    /// or an ellipsis running on in lower case.</summary>
    bool BarePause(int k) => t[k].Kind == TokenKind.Mark && (t[k].Key is "," or "–" or "—" or "-" || SoftEllipsis(k));

    /// <summary>
    /// Does one of the bare strike phrases start at k?
    /// </summary>
    bool BareCommand(int k)
    {
        if (t[k].Kind != TokenKind.Word) return false;
        foreach (var seq in FlowRules.BareStrikes)
        {
            int m = k;
            bool ok = true;
            for (int i = 0; i < seq.Length; i++)
            {
                if (i > 0) { if (WordAfter(m) is not { } nx) { ok = false; break; } m = nx; }
                if (t[m].Key != seq[i]) { ok = false; break; }
            }
            if (ok) return true;
        }
        return false;
    }

    Span? BareCorrection(int b)
    {
        if (Next(b) is not { } a) return null;
        // One clause-ending mark right after the command is stepped over before the correction is
        // read.
        if (BarePause(a)) { if (Next(a) is not { } nx) return null; a = nx; }
        if (SpanFrom(a) is not { } s) return null;
        int? clearer = null;
        for (int k = s.Lo; k < s.Hi; k++)
            if (k > s.First && BareCommand(k)) { clearer = k; break; }
        if (clearer is not { } cut) return s;
        while (cut > s.First && (t[cut - 1].Kind == TokenKind.Space || BarePause(cut - 1))) cut--;
        return new Span(s.Lo, cut, s.First);
    }
}
