namespace Selnerex;

using System.Text.Json.Nodes;
using Selnerex.Core.Text;

// SnippetCsv previews a CSV import of snippets against the existing ones and
// shapes the result for the page: the rows to add, how many were skipped and
// the rows that could not be read.
public static class SnippetCsv
{
	/// <summary>
	/// The existing snippets reach the preview as trigger and text only, so only those two fields
	/// take part in the comparison with the CSV rows.
	/// </summary>
	public static JsonObject Preview(string text, List<Model.Snippet> existing, string id)
	{
		var preview = SnippetImport.CsvPreview(text,
			existing.Select(x => new Core.Text.Snippet(x.Trigger, x.Text)).ToList(), id);
		return new JsonObject
		{
			["id"] = preview.Id,
			["snippets"] = new JsonArray(preview.Snippets
				.Select(x => (JsonNode)new JsonObject { ["trigger"] = x.Trigger, ["text"] = x.Text })
				.ToArray()),
			["skipped"] = preview.Skipped,
			["errors"] = new JsonArray(preview.Errors
				.Select(e => (JsonNode)new JsonObject { ["line"] = e.Line, ["problem"] = ProblemName(e.Problem) })
				.ToArray()),
			["errorCount"] = preview.ErrorCount,
		};
	}

	/// <summary>
	/// These names are the strings the JSON carries. Every value not listed here reaches the page
	/// as "quote", not only a quoting problem.
	/// </summary>
	static string ProblemName(SnippetImport.Problem problem) => problem switch
	{
		SnippetImport.Problem.Columns => "columns",
		SnippetImport.Problem.EmptyTrigger => "emptyTrigger",
		SnippetImport.Problem.LongTrigger => "longTrigger",
		SnippetImport.Problem.EmptyText => "emptyText",
		SnippetImport.Problem.LongText => "longText",
		_ => "quote",
	};
}
