/*
 * Wraps one CloudServices for the tests, built against a CloudServer's URL and key, with the
 * refresh token, secrets and synced lists kept in memory. The options put the service's log lines
 * in a queue the tests poll. They hand out the lists as a deep copy, apply a sync patch key by
 * key, and record a saved file instead of writing it. The service is started in the constructor
 * and disposed before its HttpClient.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Selnerex.Cloud;
using Selnerex.Stubs;

namespace Selnerex.Tests.Cloud;

/// <summary>
/// One PC's CloudServices pointed at the stand-in server, wired as the app wires it, with the
/// stores DPAPI keeps on Windows held in memory and the synced lists as the settings would hold them.
/// </summary>
internal sealed class CloudClient : IDisposable
{
    private readonly HttpClient http = new();
    private readonly MemorySecrets secrets = new();

    internal CloudClient(CloudServer server)
    {
        var options = new CloudOptions
        {
            IsOnline = () => true,
            Log = line => Log.Enqueue(line),
            ReadLists = () => (JsonObject)Lists.DeepClone(),
            ApplyPatch = patch =>
            {
                // Each value is cloned because a JsonNode can belong to only one parent. A null
                // value sets the key to null rather than removing it.
                foreach (var (key, value) in patch) Lists[key] = value?.DeepClone();
            },
            SaveFile = (name, bytes) =>
            {
                // Keeps only the latest saved file and always reports success.
                Saved = (name, bytes);
                return Task.FromResult(true);
            },
        };
        Services = new CloudServices(http, "selnerex-windows/1.0", options, new MemorySession(), secrets,
            new JsonState(null), TimeProvider.System, server.Url, server.State.Key);
        Services.Start();
    }

    internal CloudServices Services { get; }
    internal JsonObject Lists { get; } = new() { ["words"] = new JsonArray() };
    internal (string Name, byte[] Bytes)? Saved { get; private set; }
    internal ConcurrentQueue<string> Log { get; } = new();

    internal Task<string> Account(string cmd, JsonObject? args = null) => Services.HandleAccount(cmd, args);

    /// <summary>Signs in with the code the server mailed to the address.</summary>
    internal async Task SignInAsync(CloudServer server, string email)
    {
        // The queued log is the failure message, so a refused step shows what the service logged.
        Assert.AreEqual("sent", await Account("accountSignIn", new JsonObject { ["email"] = email }), string.Join("\n", Log));
        // The code is read from the server's record of the last mail sent to that address.
        var code = server.State.LastMail(email)!.Code;
        Assert.AreEqual("signedIn", await Account("accountVerify", new JsonObject { ["code"] = code }), string.Join("\n", Log));
    }

    public void Dispose()
    {
        // The service goes first, while the HttpClient it was given is still usable.
        Services.Dispose();
        http.Dispose();
    }

    private sealed class MemorySession : ISessionStore
    {
        /// <summary>
        /// A one-slot semaphore makes AcquireAsync an exclusive lease. Disposing the returned
        /// Release frees it, so each acquired lease has to be disposed once.
        /// </summary>
        private readonly SemaphoreSlim lease = new(1, 1);
        private string? token;

        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
        {
            await lease.WaitAsync(cancellationToken);
            return new Release(lease);
        }

        public string? Read() => token;
        public void Save(string refreshToken) => token = refreshToken;
        public void Clear() => token = null;

        private sealed class Release(SemaphoreSlim lease) : IDisposable
        {
            public void Dispose() => lease.Release();
        }
    }

    private sealed class MemorySecrets : ISecretStore
    {
        private readonly ConcurrentDictionary<string, string> values = new();
        public string? Get(string name) => values.TryGetValue(name, out var value) ? value : null;
        public void Set(string name, string value) => values[name] = value;
        public void Remove(string name) => values.TryRemove(name, out _);
    }
}
