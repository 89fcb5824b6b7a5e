namespace Selnerex;

using System.Text.Json.Nodes;
using Selnerex.Bridge;

// BillingAdapter forwards the billing commands to an inner implementation and
// hands a cancellation to the App.
public sealed class BillingAdapter : IBillingServices
{
	/// <summary>
	/// Billing commands go to inner. Cancel goes to the delegate instead, so this adapter never
	/// calls inner's Cancel.
	/// </summary>
	public BillingAdapter(IBillingServices inner, Action<string> cancel)
	{
		this.inner = inner;
		this.cancel = cancel;
	}

	public JsonObject? Remembered() => inner.Remembered();

	public Task<(JsonNode? data, string? error)> Handle(string role, string cmd, JsonObject args) =>
		inner.Handle(role, cmd, args);

	public void Cancel(string role) => cancel(role);

	IBillingServices inner;
	Action<string> cancel;
}
