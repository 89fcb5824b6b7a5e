namespace Selnerex.Core.Text;

// Project names remembered within one project scope. Dictation may
// mention a name a sentence later, so the forms stay bounded by wall time.
public sealed class ProjectLexicon
{
    private readonly List<(string Name, double At)> entries = [];
    private int? scope;

    public void Reset()
    {
        scope = null;
        entries.Clear();
    }

    public string Spell(string text, TextSettings settings, DictationMode mode, DictationContext context, double now)
    {
        var id = context.ProjectScopeID;
        // A change of project scope drops every remembered name, so spellings from one project
        // never carry into another.
        if (scope != id)
        {
            entries.Clear();
            scope = id;
        }
        // Any failed condition clears the memory entirely, so leaving and re-entering this mode
        // starts with nothing remembered.
        if (!settings.SendContext || mode != DictationMode.Verbatim || settings.Languages.Count == 0
            || !settings.Languages.All(l => l is "ru" or "en") || !VisibleTerms.Eligible(context))
        {
            Reset();
            return text;
        }

        // Entries live under 300 units of `now`; one stamped after `now` is also dropped, so a
        // clock that steps back clears it.
        entries.RemoveAll(e => now < e.At || now - e.At >= 300);
        // Empty text or text over 8192 UTF-8 bytes is returned unchanged, after the expired
        // entries are pruned.
        if (text.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(text) > 8192) return text;

        var spoken = VisibleTerms.Tokens(text);
        var current = VisibleTerms.Spellings(context, context.VisibleNames);
        // User vocabulary and both sides of every replacement are pinned
        // spellings for the matcher.
        var pinned = settings.Words.Concat(settings.Replacements.SelectMany(r => new[] { r.From, r.To })).ToList();
        var presentNames = VisibleTerms.Matches(spoken, current, pinned);
        // Fresh on-screen evidence overrides what this stream remembered.
        entries.RemoveAll(e => current.ContainsKey(Chars.Lower(e.Name)));
        var spellings = current.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (name, _) in entries) spellings[Chars.Lower(name)] = [name];
        // Without a project scope nothing is remembered.
        if (scope is not null)
        {
            entries.AddRange(presentNames.Take(4).Select(n => (n, now)));
            // At most 4 names join per call and 24 are kept; the oldest, at the front, go first.
            if (entries.Count > 24) entries.RemoveRange(0, entries.Count - 24);
        }

        var rendered = VisibleTerms.Matches(spoken, spellings, pinned);
        return VisibleTerms.Recase(text, rendered.Take(4).ToList());
    }
}
