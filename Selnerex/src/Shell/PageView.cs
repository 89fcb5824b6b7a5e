/*
 * Hosts one WebView2 page inside a WPF Border and keeps it alive: the constructor starts the
 * control on the shared environment, SetUpAsync restricts settings and installs the shim and
 * handlers, and Load navigates to index.html with the route as fragment. Start and load failures
 * retry after 1, 3 and 10 seconds and then wait for EnsureLoaded; a browser process exit rebuilds
 * the control, other process failures reload it. Incoming messages become window calls or bridge
 * requests answered by id, and outgoing messages wait in a queue until a navigation succeeds.
 * Every handler compares its CoreWebView2 with the current core, so callbacks from a replaced
 * control are ignored.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Selnerex.Insert;

namespace Selnerex.Shell;

public sealed class PageView : Border
{
    public string Role { get; }
    public string Route { get; private set; }

    public event Action<string>? WindowCall;
    public event Action? PageLoaded;

    /// <summary>
    /// Indexed by failure count minus one: the first failure waits 1 s, the third 10 s, and a
    /// fourth stops automatic retries.
    /// </summary>
    private static readonly TimeSpan[] RetryWaits = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Caps the messages held while the page is not ready; beyond this count new messages are
    /// dropped.
    /// </summary>
    private const int MaxQueued = 200;

    private readonly Selnerex.Bridge.Bridge bridge;
    private readonly bool chrome;
    private readonly List<string> queued = new();

    private global::Microsoft.Web.WebView2.Wpf.WebView2 web = null!;
    private CoreWebView2? core;
    /// <summary>
    /// The environment task this view last started on, kept so it can be passed to WebHost.Forget
    /// when the view rebuilds.
    /// </summary>
    private System.Threading.Tasks.Task<CoreWebView2Environment>? environment;
    private bool starting;
    private bool ready;
    private bool loading;
    /// <summary>
    /// Id of the latest navigation begun on the current core; completions of older navigations are
    /// ignored.
    /// </summary>
    private ulong navigation;
    private int startFailures;
    private int loadFailures;
    private DispatcherTimer? retry;
    private DateTime? lastReload;
    /// <summary>
    /// The document-created script id paired with the core it was added to, so SetThemeAsync
    /// removes it only from that same core.
    /// </summary>
    private (CoreWebView2 Core, string Id)? shim;

    public PageView(string role, string route, Selnerex.Bridge.Bridge bridge, bool decorated)
    {
        Role = role;
        Route = route;
        this.bridge = bridge;
        this.chrome = decorated;
        web = NewControl();
        Child = web;
        // The task is discarded; StartAsync catches its own failures and schedules its retries.
        _ = StartAsync();
    }

    private global::Microsoft.Web.WebView2.Wpf.WebView2 NewControl()
        => new() { DefaultBackgroundColor = WebHost.Background(bridge.DarkTheme) };

    private async System.Threading.Tasks.Task StartAsync()
    {
        // Prevents overlapping starts and starting while a core already exists.
        if (starting || core is not null) return;
        starting = true;
        CancelRetry();
        // Captures the control being started; if Replace swaps in a new control during the awaits,
        // the outcome for the old one is dropped.
        var control = web;
        System.Threading.Tasks.Task<CoreWebView2Environment>? env = null;
        CoreWebView2 instance;
        try
        {
            env = WebHost.SharedEnvironment();
            await control.EnsureCoreWebView2Async(await env);
            instance = control.CoreWebView2;
            await SetUpAsync(instance);
        }
        catch (Exception e)
        {
            starting = false;
            // A failure of a control that has since been replaced is neither counted nor retried.
            if (control != web) return;
            AppLog.Write($"Web: {Role} could not start ({e.GetType().Name}), try {startFailures + 1}");
            environment = env;
            StartAgainLater();
            return;
        }
        starting = false;
        if (control != web) return;
        environment = env;
        core = instance;
        // The bridge is attached only after setup succeeded and before the first navigation.
        bridge.Attach(this);
        Load();
    }

    private void StartAgainLater()
    {
        // Clears the shared environment only if it is still this task, so the next start creates a
        // fresh one.
        if (environment is not null) WebHost.Forget(environment);
        environment = null;
        startFailures++;
        Replace();
        // Example: on the second start failure the retry waits RetryWaits[1], 3 seconds, then
        // StartAsync runs on the new control.
        ScheduleRetry(startFailures, () => { _ = StartAsync(); });
    }

    private async System.Threading.Tasks.Task SetUpAsync(CoreWebView2 c)
    {
        var settings = c.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        // Dev tools are enabled only when SELNEREX_DEVTOOLS is exactly "1".
        settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("SELNEREX_DEVTOOLS") == "1";
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;
        // Maps WebHost.Host to WebRoot so pages load from WebHost.Origin, with cross-origin access
        // to these files denied.
        c.SetVirtualHostNameToFolderMapping(WebHost.Host, WebHost.WebRoot,
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Added before any navigation, so the shim runs in every document, the first included.
        var id = await c.AddScriptToExecuteOnDocumentCreatedAsync(WebHost.Shim(bridge.Settings.Theme, chrome));
        shim = (c, id);
        c.WebMessageReceived += (_, e) => OnMessage(c, e);
        c.NavigationStarting += (_, e) => OnNavigationStarting(c, e);
        // No new window is ever created in the view; the requested target goes to OpenOutside
        // instead.
        c.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };
        c.NavigationCompleted += (_, e) => OnNavigationCompleted(c, e);
        c.ProcessFailed += (_, e) => OnProcessFailed(c, e);
    }

    private void Load()
    {
        if (core is null) return;
        // Example: a Route of settings navigates to index.html#settings under the origin.
        try { core.Navigate(WebHost.Origin + "index.html#" + Route); }
        catch (Exception e)
        {
            AppLog.Write($"Web: {Role} could not navigate ({e.GetType().Name}), try {startFailures + 1}");
            // A navigate exception counts as a start failure and rebuilds the control instead of
            // retrying Load.
            StartAgainLater();
        }
    }

    /// <summary>
    /// Starts a fresh retry series by resetting the matching failure count, which revives a view
    /// whose automatic retries ran out; it does nothing while a start or load is in progress or the
    /// page is ready.
    /// </summary>
    public void EnsureLoaded()
    {
        if (core is null)
        {
            if (starting) return;
            startFailures = 0;
            _ = StartAsync();
        }
        else if (!ready && !loading)
        {
            CancelRetry();
            loadFailures = 0;
            Load();
        }
    }

    private void ScheduleRetry(int failures, Action again)
    {
        CancelRetry();
        // After the fourth consecutive failure no timer is set; a later EnsureLoaded starts over.
        if (failures > RetryWaits.Length)
        {
            AppLog.Write("Web: " + Role + " tries again when its window is shown");
            return;
        }
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = RetryWaits[failures - 1] };
        // The timer fires once: it cancels itself before running the retry action.
        timer.Tick += (_, _) => { CancelRetry(); again(); };
        retry = timer;
        timer.Start();
    }

    private void CancelRetry() { retry?.Stop(); retry = null; }

    /// <summary>
    /// Discards the current control and its state; the bridge hears PageEnded only if the page had
    /// loaded, queued messages are lost, and errors disposing the old control are swallowed.
    /// </summary>
    private void Replace()
    {
        var old = web;
        if (ready) bridge.PageEnded(Role);
        core = null;
        ready = false;
        loading = false;
        queued.Clear();
        web = NewControl();
        Child = web;
        try { old.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Used when the browser process is gone: releases the environment too and starts at once with
    /// a zeroed failure count.
    /// </summary>
    private void Restart()
    {
        if (environment is not null) WebHost.Forget(environment);
        environment = null;
        Replace();
        startFailures = 0;
        _ = StartAsync();
    }

    public void Navigate(string route)
    {
        // The route is stored even without a core, so the first Load after start uses it.
        Route = route;
        if (core is null) return;
        CancelRetry();
        loadFailures = 0;
        Load();
    }

    /// <summary>
    /// Adds the new shim before removing the old, so a failure leaves the old script in place; it
    /// affects only documents created afterwards.
    /// </summary>
    public async System.Threading.Tasks.Task SetThemeAsync(string theme)
    {
        var c = core;
        if (c is null) return;
        try
        {
            var id = await c.AddScriptToExecuteOnDocumentCreatedAsync(WebHost.Shim(theme, chrome));
            if (shim is { } old && old.Core == c) c.RemoveScriptToExecuteOnDocumentCreated(old.Id);
            shim = (c, id);
        }
        catch (Exception e)
        {
            AppLog.Write("Web: theme script not replaced (" + e.GetType().Name + ")");
        }
    }

    private static bool Ours(string uri)
        => uri.StartsWith(WebHost.Origin, StringComparison.OrdinalIgnoreCase);

    private void OnNavigationStarting(CoreWebView2 c, CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigations outside the origin are cancelled and handed to OpenOutside, even on a stale
        // core.
        if (!Ours(e.Uri))
        {
            e.Cancel = true;
            OpenOutside(e.Uri);
            return;
        }
        if (c != core) return;
        navigation = e.NavigationId;
        loading = true;
    }

    private void OnNavigationCompleted(CoreWebView2 c, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (c != core || e.NavigationId != navigation) return;
        loading = false;
        ready = e.IsSuccess;
        if (ready)
        {
            CancelRetry();
            // Logs only when the page recovered from earlier failures.
            if (startFailures + loadFailures > 0)
                AppLog.Write($"Web: {Role} page loaded after {startFailures + loadFailures} failed tries");
            startFailures = 0;
            loadFailures = 0;
            try
            {
                // Queued messages are sent in order; an exception stops the loop, and the queue is
                // cleared either way.
                foreach (var message in queued) c.PostWebMessageAsJson(message);
            }
            catch (Exception) { }
            queued.Clear();
            PageLoaded?.Invoke();
        }
        else
        {
            loadFailures++;
            AppLog.Write($"Web: {Role} page did not load ({e.WebErrorStatus}), try {loadFailures}");
            // A failed load retries Load on the same core with the backoff, without rebuilding the
            // control.
            ScheduleRetry(loadFailures, Load);
        }
    }

    private void OnProcessFailed(CoreWebView2 c, CoreWebView2ProcessFailedEventArgs e)
    {
        if (c != core) return;
        AppLog.Write($"Web: the {Role} page's process ended ({e.ProcessFailedKind})");
        ready = false;
        loading = false;
        bridge.PageEnded(Role);
        var browserGone = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        // Allows at most one reload per 3 seconds: if the last was 1.2 s ago the wait is 1.8 s;
        // with no earlier reload the wait is 0.
        var wait = Math.Max(0, 3 - (DateTime.UtcNow - (lastReload ?? DateTime.MinValue)).TotalSeconds);
        // The delay completes on the thread pool, so the reload is marshalled back to the
        // dispatcher, where it checks again that c is still the current core.
        Task.Delay(TimeSpan.FromSeconds(wait)).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (c != core) return;
            lastReload = DateTime.UtcNow;
            if (browserGone) Restart();
            else
            {
                try { c.Reload(); }
                catch (Exception) { StartAgainLater(); }
            }
        }), TaskScheduler.Default);
    }

    public static void OpenOutside(string uri)
    {
        // Only absolute http, https and mailto URIs reach the shell; anything else is silently
        // ignored.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var url)
            || url.Scheme is not ("http" or "https" or "mailto")) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception e) { AppLog.Write("Web: could not open a link (" + e.GetType().Name + ")"); }
    }

    private void OnMessage(CoreWebView2 c, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Drops messages from other cores or from documents outside the origin.
        if (c != core || !Ours(e.Source)) return;
        JsonObject? obj;
        try { obj = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch (JsonException) { return; }
        if (obj is null) return;
        if (obj["win"] is JsonValue wn && wn.TryGetValue<string>(out var w))
        {
            // For a control request the action string is passed on, otherwise the win value
            // itself, so {win:'drag'} raises WindowCall with "drag".
            var action = w == "control" && obj["action"] is JsonValue a && a.TryGetValue<string>(out var s) ? s : w;
            WindowCall?.Invoke(action);
            return;
        }
        // Requests need an integer id; the bridge answers through the callback, which posts a
        // reply carrying that id to settle the shim's pending promise.
        if (obj["id"] is not JsonValue idn || !idn.TryGetValue<long>(out var id)) return;
        var msg = obj["msg"];
        bridge.Handle(this, msg, (value, error) => Reply(id, value, error));
    }

    /// <summary>
    /// An error takes precedence over a value; the value is cloned because a JsonNode can have only
    /// one parent.
    /// </summary>
    private void Reply(long id, JsonNode? value, string? error)
    {
        var reply = new JsonObject { ["reply"] = id };
        if (error is not null) reply["error"] = error;
        else reply["value"] = value?.DeepClone();
        Post(reply.ToJsonString());
    }

    /// <summary>
    /// Reads the focused editable field: text-like inputs and textareas give up to 1200 characters
    /// before the caret, 400 after and 4000 selected, while contenteditable elements give only the
    /// selection. Returns null if nothing editable is focused, the page is not ready or the script
    /// fails.
    /// </summary>
    public async System.Threading.Tasks.Task<DictationContext?> FocusedFieldAsync()
    {
        var c = core;
        if (c is null || !ready) return null;
        try
        {
            var script = """
            (() => {
              const e = document.activeElement;
              if (!e) return null;
              const tag = e.tagName;
              const input = tag === 'INPUT' && /^(text|search|email|url|tel|)$/i.test(e.getAttribute('type') || '');
              if (tag === 'TEXTAREA' || input) {
                if (e.readOnly || e.disabled) return null;
                const v = e.value || '', s = e.selectionStart ?? v.length, n = e.selectionEnd ?? s;
                return { multiline: tag === 'TEXTAREA', before: v.slice(Math.max(0, s - 1200), s), after: v.slice(n, n + 400), selection: v.slice(s, n).slice(0, 4000) };
              }
              if (e.isContentEditable) return { multiline: true, before: '', after: '', selection: String(getSelection() || '').slice(0, 4000) };
              return null;
            })()
            """;
            var raw = await c.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns the result as JSON, so a script result of null yields no
            // context.
            if (JsonNode.Parse(raw) is not JsonObject o) return null;
            return new DictationContext
            {
                Editable = true,
                Multiline = o["multiline"] is JsonValue m && m.TryGetValue<bool>(out var multiline) && multiline,
                Before = Field(o, "before"),
                After = Field(o, "after"),
                Selection = Field(o, "selection"),
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Missing or non-string values become empty strings.
    /// </summary>
    private static string Field(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Events are never queued: one emitted before the page is ready is dropped.
    /// </summary>
    public void Emit(JsonObject ev)
        => Post(new JsonObject { ["event"] = ev.DeepClone() }.ToJsonString(), queueUntilReady: false);

    public void SendWindowState(bool maximized, bool active)
        => Post(new JsonObject
        {
            ["windowState"] = new JsonObject { ["maximized"] = maximized, ["active"] = active }
        }.ToJsonString());

    private void Post(string json, bool queueUntilReady = true)
    {
        // Hops to the UI thread first, where the core and the queue are used.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Post(json, queueUntilReady)); return; }
        var c = core;
        if (c is null || !ready)
        {
            if (queueUntilReady && queued.Count < MaxQueued) queued.Add(json);
            return;
        }
        try { c.PostWebMessageAsJson(json); }
        catch (Exception) { }
    }
}
