/*
 * Builds and validates JSON state objects. AccountState and SyncState assemble outgoing objects
 * and leave out optional fields that are null. BillingStatus and ReferralStatus check an incoming
 * object field by field and build a fresh object from only the checked values. They return null as
 * soon as any required field is missing or malformed, so a caller gets either a whole checked
 * object or nothing.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

internal static class WireJson
{
    internal static JsonObject AccountState(
        bool anonymous,
        string? email,
        string? pendingEmail,
        string? firstName,
        string? lastName,
        string? plan,
        bool canSync,
        JsonObject sync,
        string? notice)
    {
        // Only anonymous, canSync and sync are always written; other keys appear only for non-null
        // arguments, so readers must treat a missing key as absent.
        JsonObject state = new()
        {
            ["anonymous"] = anonymous,
        };
        if (email is not null)
        {
            state["email"] = email;
        }

        if (pendingEmail is not null)
        {
            state["pendingEmail"] = pendingEmail;
        }

        if (firstName is not null)
        {
            state["firstName"] = firstName;
        }

        if (lastName is not null)
        {
            state["lastName"] = lastName;
        }

        if (plan is not null)
        {
            state["plan"] = plan;
        }

        state["canSync"] = canSync;
        // The caller's node is attached directly, and a JsonNode can have only one parent, so
        // passing one already attached elsewhere throws.
        state["sync"] = sync;
        if (notice is not null)
        {
            state["notice"] = notice;
        }

        return state;
    }

    internal static JsonObject SyncState(string status, string? error = null, long? lastSyncedAt = null, int conflicts = 0, int rejected = 0)
    {
        JsonObject state = new()
        {
            ["status"] = status,
        };
        if (error is not null)
        {
            state["error"] = error;
        }

        if (lastSyncedAt is not null)
        {
            state["lastSyncedAt"] = lastSyncedAt;
        }

        state["conflicts"] = conflicts;
        state["rejected"] = rejected;
        return state;
    }

    internal static bool IsPlan(string? plan) => plan is "free" or "pro" or "growth";

    // Null on anything malformed.
    internal static JsonObject? BillingStatus(JsonObject json)
    {
        string? plan = CloudJson.String(json, "plan");
        // The currentPeriodEnd key must exist but may hold JSON null; a missing key returns null
        // here, while an explicit null passes.
        if (!IsPlan(plan) || !json.TryGetPropertyValue("currentPeriodEnd", out JsonNode? rawPeriodEnd))
        {
            return null;
        }

        long? currentPeriodEnd = null;
        // A non-null value that CloudJson.Int64 cannot read rejects the whole reply instead of
        // becoming an unknown end.
        if (rawPeriodEnd is not null)
        {
            currentPeriodEnd = CloudJson.Int64(rawPeriodEnd);
            if (currentPeriodEnd is null)
            {
                return null;
            }
        }

        JsonObject status = new()
        {
            ["plan"] = plan,
            ["currentPeriodEnd"] = currentPeriodEnd,
        };

        // Both keys are optional: absent or null ones are skipped, but a present value that
        // CloudJson.Int cannot read rejects the reply.
        foreach (string name in new[] { "freeLimit", "freeRemaining" })
        {
            JsonNode? raw = json[name];
            if (raw is null)
            {
                continue;
            }

            int? value = CloudJson.Int(raw);
            if (value is null)
            {
                return null;
            }

            status[name] = (int)value;
        }

        return status;
    }

    internal static JsonObject? ReferralStatus(JsonObject json)
    {
        string? code = CloudJson.String(json, "code");
        string? link = CloudJson.String(json, "link");
        int? wordsRequired = CloudJson.Int(json["wordsRequired"]);
        int? rewardMonths = CloudJson.Int(json["rewardMonths"]);
        int? remaining = CloudJson.Int(json["rewardsLeftThisYear"]);
        // Defaults to 1 when absent or null; any other unreadable value becomes null and fails the
        // check below.
        int? monthsPerReward = json["monthsPerReward"] is null ? 1 : CloudJson.Int(json["monthsPerReward"]);
        bool? canApply = CloudJson.Bool(json, "canApply");
        if (code is null || link is null || wordsRequired is null || rewardMonths is null
            || remaining is null || monthsPerReward is null || canApply is null
            || json["referrals"] is not JsonArray rows)
        {
            return null;
        }

        JsonArray referrals = new();
        foreach (JsonNode? node in rows)
        {
            // One bad row rejects the whole status: each row needs joinedAt above 0 and words of
            // at least 0, so words -1 returns null.
            if (node is not JsonObject row || CloudJson.Int64(row["joinedAt"]) is not { } joinedAt
                || CloudJson.Int(row["words"]) is not { } words
                || CloudJson.Bool(row, "rewarded") is not { } rewarded || words < 0 || joinedAt <= 0)
            {
                return null;
            }

            referrals.Add(new JsonObject
            {
                ["joinedAt"] = joinedAt,
                ["words"] = words,
                ["rewarded"] = rewarded,
            });
        }

        JsonObject? applied = null;
        // A missing or null applied key leaves applied null; a present one must be an object with
        // a readable code and appliedAt.
        if (json["applied"] is { } appliedNode)
        {
            if (appliedNode is not JsonObject appliedRow
                || CloudJson.String(appliedRow, "code") is not { } appliedCode
                || CloudJson.Int64(appliedRow["appliedAt"]) is not { } appliedAt)
            {
                return null;
            }

            applied = new JsonObject
            {
                ["code"] = appliedCode,
                ["appliedAt"] = appliedAt,
            };
        }

        // Range checks run after parsing: code must be unchanged by Referrals.Code, link must pass
        // Referrals.IsInviteLink, and more than 10000 rows rejects the reply.
        if (Referrals.Code(code) != code || !Referrals.IsInviteLink(link) || wordsRequired <= 0
            || rewardMonths < 0 || monthsPerReward <= 0 || remaining < 0 || referrals.Count > 10000)
        {
            return null;
        }

        return new JsonObject
        {
            ["code"] = code,
            ["link"] = link,
            ["wordsRequired"] = wordsRequired,
            ["rewardMonths"] = rewardMonths,
            ["monthsPerReward"] = monthsPerReward,
            ["rewardsLeftThisYear"] = remaining,
            ["referrals"] = referrals,
            ["applied"] = applied,
            ["canApply"] = canApply,
        };
    }
}
