/*
 * Adapts one CloudServices instance to both the account and the billing interfaces. Account calls
 * pass straight through to it, while billing catches CloudCommandException and returns its message
 * as the error half of the result tuple.
 */
namespace Selnerex;

using System.Text.Json.Nodes;
using Selnerex.Bridge;
using Selnerex.Cloud;

// CloudAccounts serves the account commands from the cloud; a build without a
// configured cloud has no account state.
public sealed class CloudAccounts : IAccountServices
{
	public CloudAccounts(CloudServices cloud) => this.cloud = cloud;

	public JsonObject? State() => cloud.IsConfigured ? cloud.State() : null;

	public Task<string?> Handle(string cmd, JsonObject args) => cloud.HandleAccount(cmd, args);

	public void DataDeletedOnThisPC() => cloud.DataDeletedOnThisPC();

	CloudServices cloud;
}

public sealed class CloudBilling : IBillingServices
{
	public CloudBilling(CloudServices cloud) => this.cloud = cloud;

	public JsonObject? Remembered() => cloud.RememberedBilling();

	public async Task<(JsonNode? data, string? error)> Handle(string role, string cmd, JsonObject args)
	{
		try
		{
			// Awaiting inside the try lets a CloudCommandException from HandleBilling reach the
			// catch; any other exception type still propagates to the caller.
			return await cloud.HandleBilling(role, cmd, args);
		}
		catch (CloudCommandException e)
		{
			return (null, e.Message);
		}
	}

	CloudServices cloud;
}
