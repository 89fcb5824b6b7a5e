using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

// The rest of BillingBridge: the billing verbs over BillingClient.
public sealed partial class BillingBridge
{
    private async Task<(JsonNode? Data, string? Error)> BillingAsync(
        string cmd, string? code, string? plan, string? period, string? currency, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            if (cmd == "billingCheckout")
            {
                var url = await billing.CheckoutAsync(plan!, period!, currency!, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // The page opens the checked link itself, under the field name the backend uses.
                session.Log("billing: checkout link (" + plan + ", " + period + ", " + currency + ")");
                return (new JsonObject { ["url"] = url }, null);
            }
            var confirmed = cmd == "billingRestore"
                ? await billing.RestoreAsync(code!, ct).ConfigureAwait(false)
                : await billing.StatusAsync(ct).ConfigureAwait(false);
            // A restore that yields the free plan granted nothing: it reads as a bad code.
            if (cmd == "billingRestore" && confirmed.Plan == "free") return (null, BillingError.InvalidCode);
            // Recorded before the cancellation check: the server has answered for this account.
            quota.RecordBilling(confirmed);
            var status = (JsonObject)confirmed.Status.DeepClone();
            // The free allowance comes from the quota ledger when the billing answer leaves it out.
            if (confirmed.Plan == "free" && status["freeLimit"] is null
                && await FreeQuotaAsync(confirmed.AccountId, ct).ConfigureAwait(false) is { } free)
            {
                status["freeLimit"] = free.Limit;
                status["freeRemaining"] = Math.Max(0, free.Limit - free.Used);
            }
            RememberBilling(status, confirmed.AccountId);
            ct.ThrowIfCancellationRequested();
            session.Log((cmd == "billingRestore" ? "billing: restored (plan " : "billing: status (plan ") + confirmed.Plan + ")");
            return (status.DeepClone(), null);
        }
        catch (OperationCanceledException)
        {
            return (null, "view detached");
        }
        catch (Exception ex)
        {
            // Only the billing wording the page knows reaches it; anything else is unavailable.
            var error = ex is BillingException { Code: BillingError.Unavailable or BillingError.InvalidCode
                or BillingError.AlreadyPaid or BillingError.InvalidCheckout } known
                ? known.Code : BillingError.Unavailable;
            session.Log($"billing: {cmd} failed ({error})");
            return (null, error);
        }
    }
}
