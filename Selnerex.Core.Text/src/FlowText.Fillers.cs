/*
 * Rewrites the token list `t` in place: it carries out dictated punctuation, line-break, bracket
 * and take-back commands, and decides which spoken fillers, false starts and correction signals to
 * drop. Perform is the dispatcher. Given a command and the span a..b of tokens that spoke it, it
 * swaps that span and its neighbouring spaces for the result and returns the index where scanning
 * resumes. The other methods are predicates that look left and right through Prev, Next,
 * WordBefore and WordAfter, mostly stopping at newlines and sentence-ending marks, and they feed
 * decisions such as ExtraFillerGoes. The word sets are built on first access and cached in static
 * fields.
 */
namespace Selnerex.Core.Text;

/// <summary>
/// Punctuation, capitalisation and dictated commands over a token list.
/// </summary>
partial class FlowText
{
  /// <summary>
  /// Returns the index the caller should continue from. The mark, newline, open and close branches
  /// put their new token(s) where the span was and return the index just past them. The take-back
  /// branch returns the start of the removed range, or b + 1 when nothing is taken back.
  /// </summary>
  private int Perform(Command c, int a, int b)
  {
    Edited = true;
    switch (c.Kind)
    {
      case ActionKind.Mark:
      {
        var mark = c.Value;
        // Read before Replace, because t[a] is removed by it.
        var cyrillic = t[a].Cyrillic;
        // Widens leftwards over spaces and IsReplaceable tokens, so the new mark replaces them
        // instead of sitting after them.
        int lo = a;
        while (lo > 0 && (t[lo - 1].Kind == TokenKind.Space || t[lo - 1].IsReplaceable)) lo--;
        // hi is an exclusive end; it widens right the same way.
        int hi = b + 1;
        while (hi < t.Count && (t[hi].Kind == TokenKind.Space || t[hi].IsReplaceable)) hi++;
        var replacement = new List<Token> { new Token(TokenKind.Mark, mark) };
        // A space follows the mark unless the text ends or a newline comes next.
        if (hi < t.Count && t[hi].Kind != TokenKind.Newline) replacement.Add(Token.Space);
        // Example: ["hello", " ", "точка", " ", "world"] with a = b = 2 gives lo = 1 and hi = 4.
        // The range [1, 4) becomes [".", " "], and next = 3 points at "world".
        t.Replace(lo, hi, replacement);
        var next = lo + replacement.Count;
        if (next < t.Count && t[next].Kind == TokenKind.Word)
        {
          if (mark is "." or "?" or "!" or "…")
          {
            // A word after a sentence-ending mark is capitalised only if it is all lowercase. A
            // Latin word is capitalised only when the command word itself was not Cyrillic.
            if (t[next].AllLower && (t[next].Cyrillic || !cyrillic)) Capitalize(next);
          }
          else if (t[next].StartsUpper
                   && !Chars.Of(Chars.DropFirst(t[next].Text, 1)).Any(Chars.IsUpper)
                   && t[next].Text != "I" && FrequentWords.Contains(t[next].Key))
          {
            // Other marks lower a capital on a frequent word that has no other uppercase letter,
            // except "I". Chars.First may return more than one char, so the rest is cut at
            // first.Length.
            var first = Chars.First(t[next].Text);
            t[next].Text = Chars.Lower(first) + t[next].Text.Substring(first.Length);
            Edited = true;
          }
        }
        return next;
      }
      case ActionKind.Newline:
      {
        var lines = c.Lines;
        int lo = a;
        // Both && clauses bind before ||, so this skips spaces and any trailing ",", ";" or ":"
        // that the line break supersedes.
        while (lo > 0 && (t[lo - 1].Kind == TokenKind.Space
                          || t[lo - 1].Kind == TokenKind.Mark && t[lo - 1].Key is "," or ";" or ":")) lo--;
        int hi = b + 1;
        while (hi < t.Count && (t[hi].Kind == TokenKind.Space || t[hi].IsReplaceable)) hi++;
        // The token before the break decides capitalisation: always for a blank line (lines == 2),
        // and also at text start, after a terminal mark or after another newline.
        Token? before = lo > 0 ? t[lo - 1] : null;
        t.Replace(lo, hi, [new Token(TokenKind.Newline, new string('\n', lines))]);
        var next = lo + 1;
        if (next < t.Count && t[next].Kind == TokenKind.Word
            && (lines == 2 || before is not { } p || p.IsTerminal || p.Kind == TokenKind.Newline)
            && t[next].AllLower)
          Capitalize(next);
        return next;
      }
      case ActionKind.Open:
      {
        int hi = b + 1;
        // An opener swallows the following spaces and stray "," or "." so it sits directly before
        // the next word. The left side is left as is.
        while (hi < t.Count && (t[hi].Kind == TokenKind.Space
                                || t[hi].Kind == TokenKind.Mark && t[hi].Key is "," or ".")) hi++;
        t.Replace(a, hi, [new Token(TokenKind.Mark, c.Value)]);
        return a + 1;
      }
      case ActionKind.Close:
      {
        int lo = a;
        // A closer swallows preceding spaces and commas so it attaches to the previous word. The
        // right side is untouched.
        while (lo > 0 && (t[lo - 1].Kind == TokenKind.Space
                          || t[lo - 1].Kind == TokenKind.Mark && t[lo - 1].Key == ",")) lo--;
        t.Replace(lo, b + 1, [new Token(TokenKind.Mark, c.Value)]);
        return lo + 1;
      }
      default:
      {
        if (TakenBack(a) is not { } r) return b + 1; // nothing to take back
        // BacktrackRange chooses the half-open range [Lo, Hi) to remove within what TakenBack
        // found.
        var target = BacktrackRange(a, b, r, c.Request);
        // Captured before removal so its capital can be handed to the word that slides into
        // target.Lo.
        var word = t[target.Lo];
        // Checked before RemoveRange, because removing the range changes what Prev(target.Lo)
        // sees.
        var wasOpener = Prev(target.Lo) is { } lp
                        && (t[lp].IsOpening || t[lp].IsStraightQuote);
        t.RemoveRange(target.Lo, target.Hi);
        if (target.Lo == r.Lo || wasOpener) CarryCapital(word, target.Lo);
        return target.Lo;
      }
    }
  }

  // "?!" and the like carry information neither mark has alone.
  private static Token Stronger(Token a, Token b)
  {
    // Two question/exclamation marks combine, e.g. "?" and "!" give "?!".
    if (a.Key is "?" or "!" && b.Key is "?" or "!")
      return new Token(TokenKind.Mark, a.Text + b.Text);
    // Otherwise the higher Strength wins, and a tie keeps `a`. A winning ".." is reduced to ".".
    var stronger = Strength(in b) > Strength(in a) ? b : a;
    return stronger.Key == ".." ? new Token(TokenKind.Mark, ".") : stronger;
  }

  /// <summary>
  /// Words that, right after a sentence-initial "вот", keep it (see ExtraFillerGoes).
  /// </summary>
  private static HashSet<string> VotKeepsBefore =>
    votKeepsBefore ??= new(VotPointers.Concat(W("как где куда откуда почему зачем отчего когда так такой такая такое такие тут здесь там и а он она оно они вот\nсобственно")));

  /// <summary>
  /// &amp;&amp; binds first: at least three characters ending in "л" or "лся", or any PastIrregular
  /// form. E.g. "был" qualifies; a two-letter "ел" needs PastIrregular.
  /// </summary>
  private static bool MayBePast(string w) =>
    Chars.Count(w) >= 3 && (w.EndsWith('л') || w.EndsWith("лся", StringComparison.Ordinal))
    || PastIrregular.Contains(w);

  // Predicatives or verb endings only, up to the end of the sentence or `end`.
  private bool HasPredicate(int k, int? end = null)
  {
    // infinitive is true only when the previous Cyrillic word was "я" or "мы". Spaces and other
    // tokens are skipped, so the flag survives them. E.g. "мы пойдем" matches on "пойдем" through
    // the "ем" ending.
    bool infinitive = false;
    // Scans up to `end`, the next newline or a terminal mark, whichever comes first.
    for (int j = k, stop = end ?? t.Count; j < stop && t[j].Kind != TokenKind.Newline && !t[j].IsTerminal; j++)
    {
      if (t[j].Kind != TokenKind.Word || !t[j].Cyrillic) continue;
      var w = t[j].Key;
      if (Predicatives.Contains(w) || MayBePast(w)) return true;
      if (Chars.Count(w) >= 4 && VerbEndings.Any(e => w.EndsWith(e, StringComparison.Ordinal)) && !NotPast.Contains(w)) return true;
      if (infinitive && Chars.Count(w) >= 3 && Ends(w, "у", "ю", "ем", "им")) return true;
      infinitive = w is "я" or "мы";
    }
    return false;
  }

  // True when the filler ending at `b` is followed by narration.
  private bool NarrativeAfter(int b)
  {
    // Needs a soft mark after the filler, a narrator word after it, and at least four content
    // words up to the sentence end. The limit of 4 lets the count stop early.
    if (Next(b) is { } f && t[f].IsSoft && WordAfter(f) is { } word
        && Narrators.Contains(t[word].Key)
        && WordsToSentenceEnd(word, 4) >= 4)
      return true;
    return false;
  }

  // The word after the filler phrase at `y`.
  private int? WordAfterFiller(int y)
  {
    // Only the first filler in AllFillersByFirst that matches at y decides. A non-soft, non-word
    // token after it yields null.
    if (!AllFillersByFirst.TryGetValue(t[y].Key, out var fillers)) return null;
    foreach (var filler in fillers)
      if (Phrase(filler.Words, y) is { } end)
      {
        if (Next(end) is not { } n) return null;
        if (!t[n].IsSoft) return t[n].Kind == TokenKind.Word ? n : null;
        return WordAfter(n);
      }
    return null;
  }

  private bool IsFiller(int y)
  {
    // True when some matching filler phrase also gets a non-null classification from
    // ClassifyFiller.
    return AllFillersByFirst.TryGetValue(t[y].Key, out var fillers)
           && fillers.Any(
             filler => Phrase(filler.Words, y) is { } end && ClassifyFiller(filler.Joined, y, end) != null);
  }

  private bool FollowingFillerGoes(int y, int cluster)
  {
    // A matching filler that is not followed by a soft mark is skipped, and the next one is tried.
    if (!AllFillersByFirst.TryGetValue(t[y].Key, out var fillers)) return false;
    foreach (var filler in fillers)
      if (Phrase(filler.Words, y) is { } end && Next(end) is { } n && t[n].IsSoft)
        switch (filler.Joined)
        {
          case "значит":
            // The same rule as ExtraFillerGoes: "значит" goes only in a cluster of two or more
            // fillers and before narration.
            return cluster >= 2 && NarrativeAfter(end);
          case "в общем":
            return WordAfter(n) is { } w && WordsToSentenceEnd(w, 2) >= 2;
          default:
            // Any other filler goes unless it is one of the extra phrases, which have their own
            // rules.
            return !ExtraFillerPhrases.Contains(filler.Joined);
        }
    return false;
  }

  // Content words from `k` to the sentence end, counting at most `limit`.
  private int WordsToSentenceEnd(int k, int limit = int.MaxValue)
  {
    int n = 0;
    // A small limit makes this an "at least N" test, e.g. limit 2 stops at the second content
    // word.
    for (int j = k; j < t.Count && n < limit && t[j].Kind != TokenKind.Newline && !t[j].IsTerminal; j++)
      if (IsContent(j)) n++;
    return n;
  }

  private int ClauseStartBefore(int k)
  {
    // Stops at a newline, terminal mark, opener or colon and returns the index after it, or 0 at
    // the start of the text.
    int j = k - 1;
    while (j >= 0 && t[j].Kind != TokenKind.Newline && !t[j].IsTerminal && !t[j].IsOpening && t[j].Key != ":") j--;
    return j + 1;
  }

  private int ContentWords(int lo, int hi)
  {
    int n = 0;
    // lo inclusive, hi exclusive.
    for (int j = lo; j < hi; j++)
      if (IsContent(j)) n++;
    return n;
  }

  // True when the range from `l` to `r` sits between a verb and its object.
  private bool SplitsObject(int l, int r)
  {
    // Both neighbours must be Cyrillic words, and the one after must be all lowercase.
    if (WordBefore(l) is not { } before || WordAfter(r) is not { } after
        || !t[before].Cyrillic || !t[after].Cyrillic || !t[after].AllLower)
      return false;
    var verb = t[before].Key;
    var obj = t[after].Key;
    // The verb counts as past if it is irregular, is four or more characters ending in "ил" or
    // "шел", or passes MayBePast with a personal pronoun before it, e.g. "он взял".
    bool past = PastIrregular.Contains(verb)
                || Chars.Count(verb) >= 4
                   && (verb.EndsWith("ил", StringComparison.Ordinal) || verb.EndsWith("шел", StringComparison.Ordinal))
                || MayBePast(verb) && WordBefore(before) is { } subject && PersonalPronouns.Contains(t[subject].Key);
    return (MayBeVerb(verb) || past)
           && !ClauseOpeners.Contains(obj) && !CommaConjunctions.Contains(obj)
           && !MayBeVerb(obj) && !ClauseAdverbs.Contains(obj);
  }

  // Whether an extra filler from `l` to `r` takes a comma; null when undecided.
  private bool? ExtraFillerComma(int l, int r)
  {
    // No preceding word means no decision.
    if (WordBefore(l) is not { } before) return null;
    var word = t[before].Key;
    // The same word on both sides of the filler forces a comma.
    if (WordAfter(r) is { } after && t[after].Key == word) return true;
    if (ListRules.RuNeuters.ContainsKey(word) || ListRules.RuAdverbs.ContainsKey(word)
        || ListRules.EnOrdinals.ContainsKey(word))
      return true;
    var clauseStart = SentenceStart(before) || Prev(before) is { } p && t[p].Key is "," or ":";
    // A question word opening a clause or sentence takes no comma.
    if (QuestionWords.Contains(word) && clauseStart) return false;
    if (word is "и" or "а" or "но")
    {
      if (SentenceStart(before)) return false;
      // "и", "а" or "но" at sentence start, alone or right after a sentence-initial "ну", takes no
      // comma.
      if (WordBefore(before) is { } prior && t[prior].Key == "ну" && SentenceStart(prior)) return false;
    }
    return null;
  }

  // Two soft marks around an English hedge, judged by the words on either side.
  private bool EnHedgeGoes(int a, int b)
  {
    // The hedge must already be set off by soft marks on both sides, each with a word beyond it.
    if (Prev(a) is not { } p1 || !t[p1].IsSoft) return false;
    if (WordBefore(p1) is not { } before) return false;
    if (Next(b) is not { } q1 || !t[q1].IsSoft) return false;
    if (WordAfter(q1) is not { } after) return false;
    var beforeWord = t[before].Key;
    var afterWord = t[after].Key;
    // Kept after an interjection or answer word, or before a closing word. Otherwise it goes only
    // when a grammatical cue sits on either side, such as a preposition, determiner, "to" or a
    // contraction ending.
    if (CommaInterjections.Contains(beforeWord) || EnAnswers.Contains(beforeWord)) return false;
    if (EnHedgeClosers.Contains(afterWord)) return false;
    return EnOpenWords.Contains(beforeWord) || EnPrepositions.Contains(beforeWord)
           || EnContractions.Any(c => beforeWord.EndsWith(c, StringComparison.Ordinal))
           || EnPrepositions.Contains(afterWord) || Determiners.Contains(afterWord)
           || afterWord == "to";
  }

  /// <summary>
  /// A cached union of prepositions, determiners, conjunctions and particles in both languages.
  /// </summary>
  private static HashSet<string> DanglingWords =>
    danglingWords ??= new(Prepositions.Concat(EnPrepositions).Concat(RuDeterminers)
      .Concat(Determiners).Concat(W("и а но или либо что чтобы если когда как потому хотя же бы ли не ни\nand or but if because that to of")));

  private static HashSet<string> UnfinishedWords =>
    unfinishedWords ??= new(Prepositions.Concat(W("и а но или либо чтобы если потому хотя не ни\na an the to and or but nor if because unless whether although")));

  /// <summary>
  /// En dash, em dash or hyphen.
  /// </summary>
  private bool IsDash(int k) =>
    t[k].Kind == TokenKind.Mark && t[k].Key is "–" or "—" or "-";

  // True when every content word up to the next break is a reply word.
  private bool RepliesOnly(int k)
  {
    int j = k + 1;
    int n = 0;
    // Scans from k + 1 to a newline, terminal mark, comma or semicolon. At least one content word
    // is needed, and all of them must be reply words.
    for (; j < t.Count && t[j].Kind != TokenKind.Newline && !t[j].IsTerminal && t[j].Key != "," && t[j].Key != ";"; j++)
    {
      if (!IsContent(j)) continue;
      if (!ReplyWords.Contains(t[j].Key)) return false;
      n++;
    }
    return n > 0;
  }

  public void DropFalseStarts()
  {
    for (int k = 0; k < t.Count; k++)
    {
      // FalseStart returns where the abandoned phrase begins. The phrase, the dash or ellipsis,
      // and the following spaces are removed.
      if (!(IsDash(k) || SoftEllipsis(k)) || FalseStart(k) is not { } lo) continue;
      var hi = k + 1;
      while (hi < t.Count && t[hi].Kind == TokenKind.Space) hi++;
      // Recorded before removal so a sentence-initial capital passes to the next word.
      var capital = SentenceStart(lo);
      var word = t[lo];
      t.RemoveRange(lo, hi);
      Edited = true;
      if (capital) CarryCapital(word, lo);
      // The loop's k++ brings k back to lo.
      k = lo - 1; // re-examine whatever slid into place
    }
  }

  // Whether the extra filler from `a` to `b` may be dropped.
  private bool ExtraFillerGoes(string words, int a, int b)
  {
    var wordAfterIndex = Next(b);
    // Set only when the filler is followed by a soft mark.
    int? wordAfter = wordAfterIndex is { } after && t[after].IsSoft
      ? WordAfter(after) : null;
    switch (words)
    {
      case "вот":
      case "ну вот":
      {
        // Mid-sentence "вот" stays before a question mark or when it repeats an earlier "вот".
        // Otherwise it goes only if its clause already has two content words and a predicate.
        if (!SentenceStart(a))
        {
          if (wordAfterIndex is { } q && t[q].Key.Contains('?')) return false;
          if (Prev(a) is { } pa && WordBefore(pa) is { } pv && t[pv].Key == "вот") return false;
          var clause = ClauseStartBefore(a);
          return ContentWords(clause, a) >= 2 && HasPredicate(clause, a);
        }
        // Sentence-initial "вот" needs a soft mark and a word after it.
        if (wordAfter is not { } pw) return false;
        var next = t[pw].Key;
        if (VotKeepsBefore.Contains(next)) return false;
        // A preposition followed by a pointer word keeps "вот".
        if (Prepositions.Contains(next) && WordAfter(pw) is { } pw2 && VotPointers.Contains(t[pw2].Key))
          return false;
        if (IsFiller(pw))
        {
          if (WordAfterFiller(pw) is { } pf && VotKeepsBefore.Contains(t[pf].Key)) return false;
          // Counts the words of this filler; "ну вот" gives 2, so cluster = AfterFillers + 2.
          int extra = 0;
          for (int m = a; m <= b; m++) if (t[m].Kind == TokenKind.Word) extra++;
          var cluster = t[a].AfterFillers + extra;
          return WordsToSentenceEnd(pw, 2) >= 2 && FollowingFillerGoes(pw, cluster);
        }
        // A verb-like word right after keeps "вот", as does a comma after that word.
        if (MayBeVerb(next) || MayBePast(next)) return false;
        if (Next(pw) is { } comma && t[comma].Key == ",") return false;
        if (WordsToSentenceEnd(pw, 2) >= 2)
          return HasPredicate(pw);
        return false;
      }
      case "значит":
        return t[a].AfterFillers >= 2 && NarrativeAfter(b);
      case "в общем":
        // At sentence start, "в общем" goes only if two content words follow.
        if (SentenceStart(a)) return wordAfter is { } w && WordsToSentenceEnd(w, 2) >= 2;
        if (wordAfter is { } ca && ListCoordinators.Contains(t[ca].Key)) return false;
        if (Prev(a) is { } pp && t[pp].IsSoft && WordBefore(pp) is { } w2
            && WordBefore(w2) is { } pc && Prepositions.Contains(t[pc].Key)
            && Ends(t[w2].Key, "ом", "ем", "ой", "ей"))
          return false; // locative noun phrase
        return true;
      case "kind of":
      case "sort of":
      case "basically":
        return EnHedgeGoes(a, b);
      case "actually":
        // "actually" goes only at the start of the text, with no content word before it and at
        // least two after it.
        if (StartsText && wordAfter is { } p && WordsToSentenceEnd(p, 2) >= 2)
        {
          for (int i = 0; i < a; i++) if (IsContent(i)) return false;
          return true;
        }
        return false;
      default:
        return true;
    }
  }

  /// <summary>
  /// Grouped by first word, with longer phrases first so SignalUnit matches the longest. Joiner
  /// units ("wait", "sorry") never stand alone as signals.
  /// </summary>
  internal static Dictionary<string, SignalUnitEntry[]> SignalUnits =>
    signalUnits ??= new SignalUnitEntry[]
    {
      new(new[] { "точнее" }, SignalKind.Strong),
      new(new[] { "вернее" }, SignalKind.Strong),
      new(new[] { "то", "есть" }, SignalKind.Weak),
      new(new[] { "нет" }, SignalKind.Weak),
      new(new[] { "ой" }, SignalKind.Weak),
      new(new[] { "or", "rather" }, SignalKind.Strong),
      new(new[] { "i", "mean" }, SignalKind.Weak),
      new(new[] { "actually" }, SignalKind.Weak),
      new(new[] { "no" }, SignalKind.Weak),
      new(new[] { "wait" }, SignalKind.Joiner),
      new(new[] { "sorry" }, SignalKind.Joiner),
    }
    .GroupBy(e => e.Words[0]).ToDictionary(g => g.Key,
      g => g.OrderByDescending(e => e.Words.Length).ToArray());

  // Spoken forms of every editing command, in either language.
  internal static string[][] CommandPhrases =>
    commandPhrases ??= RuCommands.Concat(EnCommands).Select(c => c.Words).ToArray();

  /// <summary>
  /// Every spoken command as a space-joined phrase, together with non-joiner signal units and
  /// StrongPairs.
  /// </summary>
  internal static HashSet<string> SpokenCommands =>
    spokenCommands ??= new(RuCommands.Concat(EnCommands).Select(c => String.Join(' ', c.Words))
      .Concat(SignalUnits.Values.SelectMany(v => v).Where(e => e.Kind != SignalKind.Joiner)
        .Select(e => String.Join(' ', e.Words)))
      .Concat(StrongPairs));

  // The signal unit at `i`, longest phrase first.
  private (string Key, SignalKind Kind, int End)? SignalUnit(int i)
  {
    // Non-word tokens, tokens failing Applies, and words that start no unit give null.
    if (i >= t.Count || t[i].Kind != TokenKind.Word || !Applies(in t[i])
        || !SignalUnits.TryGetValue(t[i].Key, out var entries))
      return null;
    foreach (var entry in entries)
      if (Phrase(entry.Words, i) is { } end)
        return (String.Join(" ", entry.Words), entry.Kind, end);
    return null;
  }

  // A signal at `i`, joined with a second unit that follows directly or after a comma.
  private Signal? SignalAt(int i)
  {
    // Records whether "то есть", "точнее" or "вернее" is among the joined keys.
    Signal Make(int hi, bool strong, string[] keys) =>
      new Signal(i, hi, strong, keys.Contains("то есть"), keys.Any(k => k is "точнее" or "вернее"));

    if (SignalUnit(i) is not { } first) return null;
    (string Key, SignalKind Kind, int End)? second = null;
    // A second unit may follow directly or after a single comma.
    if (Next(first.End) is { } n)
    {
      if (t[n].Kind == TokenKind.Word) second = SignalUnit(n);
      else if (t[n].Key == "," && Next(n) is { } m) second = SignalUnit(m);
    }
    if (second is { } s)
    {
      // A listed pair is strong whatever its kinds, even with a joiner in it.
      if (StrongPairs.Contains(first.Key + " " + s.Key))
        return Make(s.End, true, [first.Key, s.Key]);
      // Two non-joiners merge, and the result is strong if either is. E.g. "нет, точнее" (Weak +
      // Strong) becomes a strong signal ending at "точнее".
      if (first.Kind != SignalKind.Joiner && s.Kind != SignalKind.Joiner)
        return Make(s.End, first.Kind == SignalKind.Strong || s.Kind == SignalKind.Strong, [first.Key, s.Key]);
    }
    // A leading joiner without a listed pair gives null. A non-joiner followed by a joiner is
    // returned alone.
    if (first.Kind == SignalKind.Joiner) return null;
    return Make(first.End, first.Kind == SignalKind.Strong, [first.Key]);
  }
}
