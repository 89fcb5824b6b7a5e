// Stand-in: a small working replacement of the cloud backend that Selnerex.Cloud talks to. The real
// service can't be had here, so this one was written from the client's own calls (CloudSession,
// AccountService, DictationQuotaClient, DictateClient, SyncEngine, BillingClient): the sign-in
// service under /auth/v1 and the project's functions under /functions/v1, with only the paths,
// fields and statuses the client sends and reads. It keeps its state in memory and listens on
// 127.0.0.1 only, on the port it is given (0 takes a free one).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selnerex.Stubs;

/// <summary>The stand-in cloud server: the HTTP side over a <see cref="CloudState"/>.</summary>
public sealed class CloudServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private CloudServer(WebApplication app, CloudState state, string url)
    {
        this.app = app;
        State = state;
        Url = url;
    }

    /// <summary>What the server holds; a test reads its mail and sets plans here.</summary>
    public CloudState State { get; }

    /// <summary>The project URL, http://127.0.0.1:port.</summary>
    public string Url { get; }

    public static async Task<CloudServer> StartAsync(int port = 0, CloudState? state = null)
    {
        state ??= new CloudState();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        // Every request carries the project's key in the apikey header.
        app.Use(async (http, next) =>
        {
            if (http.Request.Headers["apikey"] != state.Key)
                await WriteAsync(http, new Answer(401, new JsonObject { ["message"] = "Invalid API key" }));
            else await next(http);
        });
        Map(app, HttpMethods.Post, "/auth/v1/signup", (http, body) => state.Signup());
        Map(app, HttpMethods.Post, "/auth/v1/token", (http, body) => http.Request.Query["grant_type"].ToString() switch
        {
            "refresh_token" => state.Refresh(body),
            "pkce" => state.Pkce(body),
            _ => new Answer(400, new JsonObject { ["error_code"] = "unsupported_grant_type" }),
        });
        Map(app, HttpMethods.Put, "/auth/v1/user", (http, body) =>
            state.UpdateUser(Bearer(http), body, http.Request.Query["redirect_to"].FirstOrDefault()));
        Map(app, HttpMethods.Post, "/auth/v1/otp", (http, body) =>
            state.Otp(body, http.Request.Query["redirect_to"].FirstOrDefault()));
        Map(app, HttpMethods.Post, "/auth/v1/verify", (http, body) => state.Verify(body));
        Map(app, HttpMethods.Post, "/auth/v1/logout", (http, body) => state.Logout(Bearer(http)));
        Map(app, HttpMethods.Get, "/auth/v1/health", (http, body) => new Answer(200, new JsonObject { ["name"] = "stand-in" }));
        app.MapPost("/functions/v1/dictate", async http =>
        {
            // The one multipart call: a JSON part named meta, and no audio.
            string? meta = null;
            if (http.Request.HasFormContentType) meta = (await http.Request.ReadFormAsync()).TryGetValue("meta", out var value) ? value.ToString() : null;
            await WriteAsync(http, state.Dictate(Bearer(http), Parse(meta)));
        });
        Map(app, HttpMethods.Post, "/functions/v1/{name}", (http, body) =>
            state.Function(http.Request.RouteValues["name"] as string ?? "", Bearer(http), body,
                http.Request.Host.Value ?? "127.0.0.1"));
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new CloudServer(app, state, url);
    }

    public Task WaitAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private static void Map(WebApplication app, string method, string path, Func<HttpContext, JsonObject, Answer> handler)
        => app.MapMethods(path, [method], async http =>
        {
            using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
            var body = Parse(await reader.ReadToEndAsync());
            await WriteAsync(http, handler(http, body));
        });

    private static JsonObject Parse(string? text)
    {
        try { return string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    private static string? Bearer(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    private static async Task WriteAsync(HttpContext http, Answer answer)
    {
        http.Response.StatusCode = answer.Status;
        if (answer.Body is null) return;
        http.Response.ContentType = "application/json; charset=utf-8";
        await http.Response.WriteAsync(answer.Body.ToJsonString());
    }
}

/// <summary>One answer: its status and its JSON body (none for 204).</summary>
public readonly record struct Answer(int Status, JsonNode? Body);
