/*
 * Turns loose JSON arguments into a bounded problem report and formats its mail subject and body
 * in English or Russian. From validates the input, so later formatting can rely on Kind being a
 * known kind and ReplyEmail being null or non-empty. The helpers send settings as counts and a
 * microphone flag, not their contents, and build rows for flagged dictations.
 */
using System.Text.Json.Nodes;

namespace Selnerex;

public sealed record ProblemReport(string Kind, string Note, bool AttachDiagnostics,
	bool IncludeFlagged, string? ReplyEmail) {
	static readonly string[] Kinds = ["wrong-text", "missed", "slow", "crash", "other"];
	public const int MaxNote = 2000;
	public const int MaxEmail = 254;

	public static ProblemReport From(JsonObject args) {
		// True only for a JSON boolean true; a missing key, the string "true" or a number all
		// count as false.
		static bool Flag(JsonObject o, string key) =>
			o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
		var kind = Str(args, "kind");
		var note = Str(args, "note") ?? "";
		// A 2500-character note keeps its first 2000 characters.
		if (note.Length > MaxNote) note = note[..MaxNote];
		// The email is trimmed before it is clamped, and an empty result becomes null.
		var email = (Str(args, "replyEmail") ?? "").Trim();
		if (email.Length > MaxEmail) email = email[..MaxEmail];
		return new ProblemReport(
			kind is not null && Array.Exists(Kinds, kind.Equals) ? kind! : "other",
			note,
			Flag(args, "attachDiagnostics"),
			Flag(args, "includeFlagged"),
			email.Length == 0 ? null : email);
	}

	public static string Title(string kind, bool ru) => kind switch {
		"wrong-text" => ru ? "Не те слова" : "Wrong words",
		"missed" => ru ? "Текст не появился" : "No text appeared",
		"slow" => ru ? "Слишком медленно" : "Too slow",
		"crash" => ru ? "Вылетело или зависло" : "Crashed or froze",
		_ => ru ? "Другое" : "Something else",
	};

	public string Subject(string version, bool ru) => $"Selnerex {version} – {Title(Kind, ru)}";

	public string Text(string versionLine, bool ru) {
		var lines = new List<string> { (ru ? "Что случилось: " : "What happened: ") + Title(Kind, ru) };
		if (ReplyEmail is { } email) lines.Add((ru ? "Ответить на: " : "Reply to: ") + email);
		var note = Note.Trim();
		lines.Add("");
		lines.Add(note.Length == 0 ? ru ? "(без описания)" : "(no description)" : note);
		lines.Add("");
		lines.Add(versionLine);
		lines.Add(!AttachDiagnostics
			? ru ? "Без диагностики." : "No diagnostics attached."
			: IncludeFlagged
				? ru
					? "Приложены диагностика и диктовки с отметкой «Распознано неверно»."
					: "Diagnostics and the dictations marked “Recognised wrong” are attached."
				: ru ? "Диагностика приложена." : "Diagnostics are attached.");
		// Lines are joined with '\n' and end with one trailing newline.
		return string.Join('\n', lines) + "\n";
	}

	/// Counts, not contents: who here asked for a word is not something to send.
	public static JsonObject SettingsSummary(JsonObject settings) {
		// A deep clone, so the caller's settings object is left unchanged.
		var s = (JsonObject)settings.DeepClone();
		foreach (var key in new[] { "words", "aliases", "replacements", "snippets", "instructions" })
			s[key] = s[key] is JsonArray a ? a.Count : (s[key] as JsonObject)?.Count ?? 0;
		// Only a non-empty string counts as a chosen microphone; the ID itself is removed.
		var hasMicrophone = s["microphoneID"] is JsonValue v
			&& v.TryGetValue<string>(out var mic) && mic.Length > 0;
		s.Remove("microphoneID");
		s["microphone"] = hasMicrophone ? "chosen" : "automatic";
		return s;
	}

	public static JsonObject FlaggedItem(string id, string date, string mode, bool inserted,
		string raw, string final, string? wav) {
		var row = new JsonObject { ["id"] = id, ["date"] = date, ["mode"] = mode,
			["inserted"] = inserted, ["raw"] = raw, ["final"] = final };
		if (wav is not null) row["wav"] = wav;
		return row;
	}

	/// <summary>
	/// Returns null for a missing key or any non-string value.
	/// </summary>
	internal static string? Str(JsonObject o, string key) =>
		o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
