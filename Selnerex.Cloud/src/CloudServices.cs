/*
 * Builds and owns the cloud clients for the host: one CloudSession is shared by the billing,
 * quota, account and dictation clients, and storage defaults to Windows-backed stores plus a JSON
 * state file under the data directory. The host drives it through Start, Stop, Wake and the other
 * lifecycle calls, and routes account and billing commands through HandleAccount and
 * HandleBilling. Account commands other than syncNow hold a flag under a lock, so an overlapping
 * command is answered "busy" rather than queued. A sign-in refreshes the plan in the background,
 * while sign-out, account deletion and local data deletion make billing forget what it remembered.
 * Account export pretty-prints the backend's JSON with keys sorted and hands it to the host's save
 * callback.
 */
using System.Text.Json.Nodes;

namespace Selnerex.Cloud;

/// <summary>
/// Wires the cloud session, account, billing, quota and dictation clients together for the host.
/// </summary>
public sealed class CloudServices : IDisposable
{
    /// <summary>
    /// Lock object that guards only accountBusy.
    /// </summary>
    readonly object gate = new object();
    readonly AccountService accounts;
    readonly BillingBridge billing;
    readonly CloudSession session;
    readonly CloudOptions options;
    readonly DictateClient dictate;
    readonly DictationQuotaClient quota;
    readonly BillingClient billingClient;
    readonly CallbackContext callbacks;
    readonly Connectivity connectivity;
    /// <summary>
    /// True while a non-syncNow account command runs; read and written only under gate.
    /// </summary>
    bool accountBusy;

    /// <summary>
    /// DoNotVerify makes GetFolderPath return the path without checking that the folder exists.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Selnerex", "Cloud");

    public bool NeedsSignIn => accounts.NeedsSignIn;

    /// <summary>
    /// The public constructor fills in default options and the system clock, and passes null stores
    /// so the internal constructor builds the Windows-backed ones.
    /// </summary>
    public CloudServices(HttpClient http, string clientInfo, CloudOptions? options = null)
        : this(http, clientInfo, options ?? new CloudOptions(), null, null, null, TimeProvider.System, "https://backend.example", "<SUPABASE_PUBLISHABLE_KEY>")
    { }

    /// <summary>
    /// Takes the stores, state and clock as parameters so they can be replaced; any null store or
    /// state is created under options.DataDirectory.
    /// </summary>
    internal CloudServices(HttpClient http, string clientInfo, CloudOptions options,
        ISessionStore? store, ISecretStore? secrets, JsonState? state, TimeProvider clock, string project, string key)
    {
        this.options = options;
        callbacks = new CallbackContext();
        store ??= new WindowsSessionStore(options.DataDirectory);
        secrets ??= new WindowsSecretStore(options.DataDirectory);
        state ??= new JsonState(Path.Combine(options.DataDirectory, "cloud-state.json"));
        session = new CloudSession(http, store, secrets, clock, clientInfo, options.Log, project, key);
        connectivity = new Connectivity(options.Log);
        // options.IsOnline, when set, replaces the connectivity monitor; otherwise the lambda
        // reads connectivity.IsOnline on every call, so it sees later changes.
        Func<bool> online = options.IsOnline ?? (() => connectivity.IsOnline);
        billingClient = new BillingClient(session);
        // ConfirmBilling is pointed at billingClient.StatusAsync, which uses the same session as
        // every other client.
        quota = new DictationQuotaClient(session, secrets, state, online)
        {
            ConfirmBilling = billingClient.StatusAsync
        };
        billing = new BillingBridge(session, billingClient, quota, state, options.Language, options.CopyText, options.OpenUrl, callbacks);
        accounts = new AccountService(session, secrets, state, options.Language, options.ReadLists, options.ApplyPatch, callbacks);
        // AccountService is handed billing's RememberedBilling as its BeforeChanged hook.
        accounts.BeforeChanged = () => billing.RememberedBilling();
        // Each sign-in starts a background plan refresh; see RefreshBillingAfterSignIn.
        accounts.SignedIn += RefreshBillingAfterSignIn;
        dictate = new DictateClient(session, online, DictateClient.DefaultBudget);
    }

    public bool IsConfigured => session.IsConfigured;

    /// <summary>
    /// Subscriptions are forwarded straight to AccountService, so handlers get its JSON state
    /// objects.
    /// </summary>
    public event Action<JsonObject>? Changed
    {
        add => accounts.Changed += value;
        remove => accounts.Changed -= value;
    }

    public JsonObject State() => accounts.State();

    public AccountService Accounts => accounts;

    public SyncEngine Sync => accounts.Sync;

    public BillingBridge Billing => billing;

    public DictateClient Dictate => dictate;

    public DictationQuotaClient Quota => quota;

    public Connectivity Connectivity => connectivity;

    /// <summary>
    /// Connectivity monitoring is started before the account service launches.
    /// </summary>
    public void Start()
    {
        connectivity.Start();
        accounts.Launch();
    }

    public void Stop() => accounts.Stop();

    public void Wake() => accounts.Wake();

    public void BecameActive() => accounts.BecameActive();

    public void ListsChanged() => accounts.ListsChanged();

    public Task<string> HandleCallback(Uri url) => accounts.HandleCallback(url);

    /// <summary>
    /// Local account data is cleared first, then billing memory is dropped with the reason "data
    /// deleted".
    /// </summary>
    public void DataDeletedOnThisPC()
    {
        accounts.DataDeletedOnThisPC();
        billing.ForgetBilling("data deleted");
    }

    public Task<(JsonNode? Result, string? Error)> HandleBilling(string role, string cmd, JsonObject? args) =>
        billing.HandleBilling(role, cmd, args);

    public JsonObject? RememberedBilling() => billing.RememberedBilling();

    public void CancelBilling(string role) => billing.Cancel(role);

    /// <summary>The ticket of a <c>selnerex://activate#</c> URL, or null.</summary>
    public static string? ActivationTicket(string url)
    {
        const string Prefix = "selnerex://activate#";
        // Ordinal comparison, so the prefix must match exactly, including case.
        if (!url.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string ticket = url[Prefix.Length..];
        // Only exactly 64 lowercase hex characters pass: 64 chars of 0-9 and a-f return the
        // ticket, while 63 characters or any uppercase A-F return null.
        return ticket.Length == 64 && ticket.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')
            ? ticket : null;
    }

    public async Task<(JsonObject? Applied, string? Error)> ActivateWebsitePurchase(string ticket)
    {
        // Unconfigured sessions are answered before any network call.
        if (!IsConfigured) return (null, "billing unavailable");
        try
        {
            var confirmed = await billingClient.ActivateAsync(ticket, CancellationToken.None).ConfigureAwait(false);
            // A confirmation that still reports the free plan means the ticket activated nothing,
            // so it is reported as an invalid code and not recorded.
            if (confirmed.Plan == "free") return (null, "invalid restore code");
            quota.RecordBilling(confirmed);
            session.Log("billing: a website purchase was activated (plan " + confirmed.Plan + ")");
            // The status is deep-cloned, so the caller gets its own copy.
            return ((JsonObject)(object)confirmed.Status.DeepClone(), null);
        }
        catch (BillingException ex) when (ex.Code == "invalid restore code")
        { return (null, ex.Code); }
        catch (Exception) { return (null, "billing unavailable"); }
    }

    /// <summary>
    /// Runs on the thread pool and is not awaited, so the SignedIn event never waits on the
    /// network; any failure is swallowed and the quota client keeps its previous billing.
    /// </summary>
    void RefreshBillingAfterSignIn() =>
        _ = Task.Run(async () =>
        {
            try
            {
                var confirmed = await billingClient.StatusAsync(CancellationToken.None).ConfigureAwait(false);
                quota.RecordBilling(confirmed);
                session.Log("account: the plan after the sign-in is " + confirmed.Plan);
            }
            catch (Exception) { }
        });

    /// <summary>
    /// Account commands. Unknown ones throw; unconfigured answers "notConfigured"; overlap answers
    /// "busy". syncNow is never busy.
    /// </summary>
    public async Task<string> HandleAccount(string cmd, JsonObject? args)
    {
        // A null argument object is treated as empty so the key lookups below work.
        args ??= new JsonObject();
        string? email = null, firstName = null, lastName = null, signInCode = null;
        switch (cmd)
        {
            case "accountSignIn":
                if (CloudJson.String(args, "email")?.Trim() is string asked && Referrals.IsEmailAddress(asked))
                    email = asked;
                else throw CloudCommandException.BadArguments(cmd);
                break;
            case "accountVerify":
                // The raw code is normalised by AccountArgs.SignInCode; a null result rejects the
                // command.
                if (CloudJson.String(args, "code") is string rawCode && AccountArgs.SignInCode(rawCode) is string normalised)
                    signInCode = normalised;
                else throw CloudCommandException.BadArguments(cmd);
                break;
            case "accountProfile":
                (firstName, bool firstOk) = Clean("firstName");
                (lastName, bool lastOk) = Clean("lastName");
                // A missing name is allowed and stays null; a present but unusable one rejects the
                // whole command.
                if (!firstOk || !lastOk) throw CloudCommandException.BadArguments(cmd);
                break;
            case "accountResend": case "accountCancel": case "syncNow":
            case "accountExport": case "accountDelete": case "accountSignOut": case "accountCheckLink": break;
            default: throw CloudCommandException.Unknown(cmd);
        }
        // Arguments are validated before configuration is checked, so bad arguments throw even
        // when the cloud is not configured.
        if (!IsConfigured) return "notConfigured";

        // syncNow never answers busy.
        bool joins = cmd == "syncNow";
        // Check-and-set happens inside one lock, so of two overlapping commands the second gets
        // "busy".
        if (!joins)
            lock (gate)
            {
                if (accountBusy) return "busy";
                accountBusy = true;
            }
        string outcome;
        try
        {
            // The default arm handles accountSignOut, the only command the validation switch
            // leaves.
            outcome = cmd switch
            {
                "accountSignIn" => await accounts.SignIn(email!).ConfigureAwait(false),
                "accountVerify" => await accounts.Verify(signInCode!).ConfigureAwait(false),
                "accountResend" => await accounts.Resend().ConfigureAwait(false),
                "accountCheckLink" => await accounts.CheckLink().ConfigureAwait(false),
                "accountCancel" => await accounts.Cancel().ConfigureAwait(false),
                "accountProfile" => await accounts.SetProfile(firstName, lastName).ConfigureAwait(false),
                "syncNow" => await accounts.SyncNow().ConfigureAwait(false),
                "accountExport" => await ExportAccountAsync().ConfigureAwait(false),
                "accountDelete" => await accounts.Delete().ConfigureAwait(false),
                _ => await accounts.SignOut().ConfigureAwait(false),
            };
        }
        finally
        {
            // Cleared in finally so a command that throws does not leave every later command
            // "busy".
            if (!joins)
                lock (gate) accountBusy = false;
        }
        // Only these two outcomes clear remembered billing, each with a matching reason.
        if (outcome is "signedOut" or "deleted")
            billing.ForgetBilling(outcome == "deleted" ? "account deleted" : "signed out");
        session.Log("account: " + cmd + " " + outcome);
        return outcome;

        (string Value, bool Ok) Clean(string key)
        {
            // An indexer result of null covers both a missing key and a JSON null.
            if (args[key] is null) return (null!, true);
            string? raw = CloudJson.String(args, key);
            // A present value that is not a string gives (null, false) and rejects the command.
            return raw is null ? (null!, false) : AccountArgs.CleanName(raw);
        }
    }

    /// <summary>accountExport: the backend's JSON, pretty-printed, saved through the host.</summary>
    async Task<string> ExportAccountAsync()
    {
        (byte[]? Data, string Outcome) = await accounts.Export().ConfigureAwait(false);
        // No data means Export's outcome is returned unchanged and nothing is saved.
        if (Data is null) return Outcome;
        byte[] output = Pretty(Data);
        // The date comes from the session's clock in local time with the invariant culture.
        string today = session.Clock.GetLocalNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string lang = callbacks.Invoke<string>(options.Language);
        const string RussianExportName = "Данные аккаунта Selnerex ";
        // A host language of "ru" selects the Russian stem, anything else the English one; the
        // name is stem, date, ".json".
        string stem = lang == "ru" ? RussianExportName : "Selnerex account data ";
        string name = stem + today + ".json";
        bool saved;
        // An exception from the save callback gives "failed" and false gives "cancelled"; logs
        // count the backend's bytes, not the pretty-printed ones.
        try { saved = await callbacks.Invoke<Task<bool>>(() => options.SaveFile(name, output)).ConfigureAwait(false); }
        catch (Exception) { session.Log("account: export failed, " + Data.Length + " bytes"); return "failed"; }
        if (!saved) return "cancelled";
        session.Log("account: export saved, " + Data.Length + " bytes");
        return "saved";
    }

    static readonly System.Text.Json.JsonSerializerOptions PrettyJson = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Pretty-prints with fields in name order. Returns the input unchanged if it does not
    /// parse.</summary>
    internal static byte[] Pretty(byte[] data)
    {
        try
        {
            // JsonNode.Parse returns null for the literal null, and that input is returned as it
            // came.
            if (JsonNode.Parse(data) is not JsonNode node) return data;
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(Sorted(node), PrettyJson);
        }
        catch (System.Text.Json.JsonException) { return data; }
    }

    /// <summary>
    /// Rebuilds the tree with object keys in ordinal order at every depth; arrays keep their order
    /// and leaves are deep-cloned, since a node can have only one parent. Example:
    /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
    /// </summary>
    static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal)
                                            .Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sorted(p.Value)))),
        JsonArray arr => new JsonArray(arr.Select(Sorted).ToArray()),
        null => null,
        _ => node.DeepClone(),
    };

    /// <summary>
    /// Stops the account service first, then disposes the connectivity monitor.
    /// </summary>
    public void Dispose()
    {
        Stop();
        connectivity.Dispose();
    }
}
