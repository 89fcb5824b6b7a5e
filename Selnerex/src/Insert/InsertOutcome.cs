using System.Text.Json.Nodes;

namespace Selnerex.Insert;

/// What happened to the text the caller asked to insert. The orchestrator always knows and always reports it;
/// a clean clipboard restore is a best-effort flourish, it is never the whole story.
public sealed record InsertOutcome(string Kind, string Reason = null)
{
	public static readonly InsertOutcome Inserted = new("inserted");
	public static readonly InsertOutcome CopiedOnly = new("copiedOnly");

	public static InsertOutcome Refused(string reason) => new("refused", reason);

	/// The text we actually put into the clipboard to make the paste happen, when it is worth reporting on its own. There are modes
	/// in which it is not: copied only for Cipher, which is the text you came for; refused, where nothing was pasted at all.
	public string Pasted { get; init; }

	/// <summary>
	/// Only Kind and Reason are written, and Pasted never appears in this JSON. A null Reason drops
	/// the key, so Inserted gives {"kind":"inserted"} and Refused("x") adds "reason":"x".
	/// </summary>
	public JsonObject ToJson()
	{
		var json = new JsonObject { ["kind"] = Kind };
		if(Reason != null)
			json["reason"] = Reason;
		return json;
	}
}
