using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selnerex.Core.Text;

/// <summary>
/// Parsing for snippet CSV files: the format the library saves as and spreadsheet exports,
/// in the manner of RFC 4180.
/// </summary>
public static class SnippetCSV
{
    /// <summary>
    /// Every record in <paramref name="text"/>, in order, and where it begins. A record ends
    /// at a line that is not inside quotes; a blank line is a record. The list is empty when
    /// no record began, and the second item is the line a quote was left open at.
    /// </summary>
    public static (List<Row> Rows, int? OpenQuote) Rows(string text)
    {
        // A byte-order mark would otherwise join the first field, and that header would no longer
        // match a known name.
        var characters = Chars.Of(text.StartsWith('\uFEFF') ? text[1..] : text);

        // The separator is measured once, over the first line's unquoted text, so a comma
        // inside a quoted snippet cannot say the file is comma-separated.
        var separator = Separator(characters);

        var rows = new List<Row>();
        var fields = new List<string>();
        var quoted = new List<bool>();
        var field = new StringBuilder();
        var open = false;
        var wasQuoted = false;
        var afterQuote = false;

        // A row ends either at a line or at the end of the text, so both ends close a field
        // the same way.
        void EndField()
        {
            fields.Add(field.ToString());
            quoted.Add(wasQuoted);
            field.Clear();
            wasQuoted = false;
            afterQuote = false;
        }

        int line = 1, rowLine = 1, index = 0;

        while (index < characters.Length)
        {
            var ch = characters[index];
            var next = index + 1;

            if (open)
            {
                if (ch == "\"")
                {
                    // Inside quotes a doubled quote is one literal quote, and both characters are
                    // consumed.
                    if (next < characters.Length && characters[next] == "\"")
                    {
                        field.Append('"');
                        index = next + 1;
                        continue;
                    }
                    // This closes the quote. Until another character is appended, spaces and tabs
                    // after it are dropped.
                    open = false;
                    afterQuote = true;
                }
                else if (Chars.IsNewline(ch))
                {
                    // A newline inside quotes is stored as "\n" whatever form it had. It still
                    // advances the line count, so later rows report their real line while this row
                    // keeps its starting line.
                    line++;
                    field.Append('\n');
                }
                else
                    field.Append(ch);
            }
            else if (ch == separator)
            {
                EndField();
            }
            else if (Chars.IsNewline(ch))
            {
                EndField();
                rows.Add(new Row(rowLine, fields, quoted));
                fields = new List<string>();
                quoted = new List<bool>();
                line++;
                rowLine = line;
            }
            else
            {
                // A quote opens only as a field's first character. In the middle of a field it
                // is data; spaces and tabs behind closing quotes are dropped rather than appended.
                if (ch == "\"" && !wasQuoted &&
                    field.ToString().All(c => c == '\t' || c == ' '))
                {
                    // Spaces and tabs before an opening quote are discarded with the clear.
                    field.Clear();
                    open = true;
                    // wasQuoted stays set after the closing quote, so a later quote in the same
                    // field is appended as data rather than reopening.
                    wasQuoted = true;
                }
                else if (!(afterQuote && (ch == " " || ch == "\t")))
                {
                    field.Append(ch);
                    // Any kept character ends the trailing-space skip. In "\"a\" b", the space
                    // before b is dropped but later spaces are kept.
                    afterQuote = false;
                }
            }

            index = next;
        }

        // The row holding the open quote is dropped, and the line reported is where that record
        // began.
        if (open)
            return (rows, rowLine);

        // A row begins at a field's first character, so a trailing newline has none left and
        // adds no row.
        if (field.Length > 0 || fields.Count > 0 || wasQuoted)
        {
            EndField();
            rows.Add(new Row(rowLine, fields, quoted));
        }

        return (rows, null);
    }

    // A comma on the first line wins outright; otherwise a semicolon wins over a tab, and a
    // comma is the default. A separator read only inside a quote is data.
    private static string Separator(string[] chars)
    {
        var quoted = false;
        var semicolon = false;
        var tab = false;

        foreach (var ch in chars)
        {
            // A doubled quote toggles twice, so it leaves the quoted state unchanged.
            if (ch == "\"")
                quoted = !quoted;
            else if (!quoted)
            {
                // Only the first unquoted newline stops the scan. Newlines inside quotes do not
                // end the first line.
                if (Chars.IsNewline(ch)) break;
                if (ch == ",") return ",";
                if (ch == ";") semicolon = true;
                if (ch == "\t") tab = true;
            }
        }

        return semicolon ? ";" : tab ? "\t" : ",";
    }

    /// <summary>One record: the line it begins at, its fields and whether each was quoted.</summary>
    public sealed record Row(int Line, List<string> Fields, List<bool> Quoted);
}

/// <summary>
/// A snippet import: decides what a row is worth on its own, and how many more snippets fit.
/// What is already saved and what this import adds both count toward the limit.
/// </summary>
public sealed class SnippetImport
{
    /// <summary>A CSV or JSON file is at most this big.</summary>
    public const int MaxFileBytes = 4 << 20;

    /// <summary>At most this many problems are listed, however many the file has.</summary>
    public const int MaxErrors = 50;

    /// <summary>Why a row is not a snippet: the library's own rules, nothing else.</summary>
    public enum Problem
    {
        /// <summary>The row does not hold two columns.</summary>
        Columns,
        EmptyTrigger,
        LongTrigger,
        EmptyText,
        LongText,

        /// <summary>The file ends inside a quoted field.</summary>
        Quote,
    }

    private static readonly HashSet<string> Headers =
        new() { "trigger", "shortcut", "snippet", "phrase", "триггер", "сокращение", "фраза" };

    private static readonly HashSet<string> TextHeaders =
        new() { "text", "expansion", "replacement", "content", "snippet", "текст", "замена", "сниппет" };

    /// <summary>One row that will not import: where it is and why.</summary>
    public sealed record RowError(int Line, Problem Problem);

    /// <summary>A file read to the end: the snippets it brings and the problems it carries.</summary>
    public sealed record Preview(
        string Id, List<Snippet> Snippets, int Skipped, List<RowError> Errors, int ErrorCount);

    private readonly HashSet<string> seen;
    private readonly int room;

    /// <summary>The snippets to save, in file order.</summary>
    public IReadOnlyList<Snippet> Snippets => snippets;

    /// <summary>Rows that would bring a duplicate trigger or more than the plan allows.</summary>
    public int Skipped { get; private set; }

    private readonly List<Snippet> snippets = new();

    /// <param name="existing">What is already saved. It is neither imported nor counted.</param>
    public SnippetImport(IReadOnlyList<Snippet> existing)
    {
        seen = new HashSet<string>(existing.Select(s => global::Selnerex.Core.Text.Snippets.Key(s.Trigger)));
        // Only the remainder of the 200 limit is offered, and it never goes below zero. With 185
        // saved, 15 fit; with 210 saved, none do.
        room = Math.Max(0, TextSettings.MaxSnippets - existing.Count);
    }

    /// <summary>
    /// Why <paramref name="trigger"/> and <paramref name="text"/> will not import, on their
    /// own; null when they are a snippet.
    /// </summary>
    public static Problem? ProblemOf(string trigger, string text)
    {
        var t = Chars.Trim(trigger);

        // The trigger is trimmed before its checks. The text is tested for emptiness after
        // trimming but measured for length as given, so 4001 characters including padding is
        // LongText. The first rule that fails is the one reported.
        if (global::Selnerex.Core.Text.Snippets.Key(t).Length == 0) return Problem.EmptyTrigger;
        if (Chars.Count(t) > TextSettings.MaxSnippetTriggerLength) return Problem.LongTrigger;
        if (Chars.Trim(text).Length == 0) return Problem.EmptyText;
        if (Chars.Count(text) > TextSettings.MaxSnippetTextLength) return Problem.LongText;
        return null;
    }

    /// <summary>Adds one row; false when its trigger is already here or saved, or no room is left.</summary>
    public bool Add(string trigger, string text)
    {
        var t = Chars.Trim(trigger);

        // Once room runs out, the key is not recorded. Rows past the limit and duplicate rows both
        // count only as Skipped.
        if (snippets.Count >= room || !seen.Add(global::Selnerex.Core.Text.Snippets.Key(t)))
        {
            Skipped++;
            return false;
        }

        snippets.Add(new Snippet(t, text));
        return true;
    }

    /// <summary>A CSV file read to the end. Everything parsed before a malformed quote is kept.</summary>
    public static Preview CsvPreview(
        string text, IReadOnlyList<Snippet> existing, string id)
    {
        var (parsed, unterminated) = SnippetCSV.Rows(text);
        var import = new SnippetImport(existing);
        var errors = new List<RowError>();
        var errorCount = 0;

        // Every problem is counted, but only the first MaxErrors are listed.
        void Fail(int line, Problem problem)
        {
            errorCount++;
            if (errors.Count < MaxErrors) errors.Add(new RowError(line, problem));
        }

        for (var index = 0; index < parsed.Count; index++)
        {
            var row = parsed[index];
            // This is a copy, so dropping trailing fields leaves the parsed row unchanged.
            var fields = row.Fields.ToList();

            // A line may close with commas, and that is not a field.
            while (fields.Count > 2 && Chars.TrimSpaces(fields[^1]).Length == 0)
                fields.RemoveAt(fields.Count - 1);

            // A blank line is no row; neither is a header over the two columns.
            if (fields.All(f => Chars.Trim(f).Length == 0) ||
                (
                    index == 0 && fields.Count == 2 &&
                    Headers.Contains(global::Selnerex.Core.Text.Snippets.Key(fields[0])) &&
                    TextHeaders.Contains(global::Selnerex.Core.Text.Snippets.Key(fields[1]))
                ))
                continue;

            // Trailing empty fields are removed only down to two. "a," therefore stays two columns
            // and reports EmptyText, not Columns.
            if (fields.Count != 2)
            {
                Fail(row.Line, Problem.Columns);
                continue;
            }

            // A quoted field is text; padding around one is not part of it.
            var snippetText =
                row.Quoted.Count > 1 && row.Quoted[1] ? fields[1] : Chars.Trim(fields[1]);

            // Only trailing fields were removed, so index 1 still lines up with Quoted[1]. A
            // quoted text keeps its spaces and newlines as written.
            if (ProblemOf(fields[0], snippetText) is { } problem)
                Fail(row.Line, problem);
            else
                import.Add(fields[0], snippetText);
        }

        // The error after the list: a file that stops midway imports what came before.
        if (unterminated is { } quoteLine)
            Fail(quoteLine, Problem.Quote);

        return new Preview(id, import.snippets, import.Skipped, errors, errorCount);
    }
}
