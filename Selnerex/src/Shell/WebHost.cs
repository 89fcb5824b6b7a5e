/*
 * Holds what every page view shares: the virtual host and origin, the web folder, one lazily
 * created WebView2 environment, background colours and the shim script. SharedEnvironment reuses
 * one CreateAsync task until it faults, is cancelled or is handed to Forget by a view that failed;
 * the next call then creates another.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Selnerex.Shell;

public static class WebHost
{
    public const string Host = "app.selnerex.local";
    public static readonly string Origin = $"https://{Host}/";

    private static System.Threading.Tasks.Task<CoreWebView2Environment>? environment;

    public static string WebRoot
    {
        get
        {
            var alternate = Environment.GetEnvironmentVariable("SELNEREX_WEB");
            // SELNEREX_WEB overrides the folder only if it contains index.html; otherwise the web
            // folder beside the app is used.
            if (!string.IsNullOrEmpty(alternate) && File.Exists(Path.Combine(alternate, "index.html")))
                return alternate;
            return Path.Combine(AppContext.BaseDirectory, "web");
        }
    }

    public static string? RuntimeVersion()
    {
        // Returns null when no WebView2 runtime is installed.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { return null; }
    }

    public static System.Threading.Tasks.Task<CoreWebView2Environment> SharedEnvironment()
    {
        // A task still running is shared, so concurrent starts await the same creation.
        if (environment is { IsFaulted: true } || environment is { IsCanceled: true }) environment = null;
        return environment ??= CoreWebView2Environment.CreateAsync(
            userDataFolder: Paths.WebViewData,
            options: new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection")
                     { AllowSingleSignOnUsingOSPrimaryAccount = false });
    }

    public static void Forget(System.Threading.Tasks.Task<CoreWebView2Environment> failed)
    {
        // Clears the cache only if the failed task is still the cached one, so a newer environment
        // survives.
        if (ReferenceEquals(environment, failed)) environment = null;
    }

    public static System.Drawing.Color Background(bool dark)
        => dark ? System.Drawing.Color.FromArgb(14, 14, 20) : System.Drawing.Color.FromArgb(246, 246, 250);

    /// <summary>
    /// Converts the same RGB to a WPF colour, so WPF backgrounds match the WebView default
    /// background.
    /// </summary>
    public static System.Windows.Media.Color BackgroundBrushColor(bool dark)
    {
        var c = Background(dark);
        return System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
    }

    /// <summary>
    /// The script runs once per document, sets data-theme with auto resolved from
    /// prefers-color-scheme, and when chrome.webview exists exposes
    /// webkit.messageHandlers.sdr.postMessage, which returns a promise keyed by an incrementing id
    /// and settled by the matching reply. With chrome it adds __sdrWindow for control and drag
    /// requests; events go to __sdrEmit, and window state updates set maximized and raise
    /// sdr-window-state.
    /// </summary>
    public static string Shim(string theme, bool chrome) => $$"""
    (function () {
      if (window.__sdrShim) return; window.__sdrShim = true;
      window.__sdrPlatform = 'windows';
      var t = '{{theme}}';
      window.__sdrTheme = t;
      var light = window.matchMedia && window.matchMedia('(prefers-color-scheme: light)').matches;
      if (document.documentElement) document.documentElement.dataset.theme = t === 'auto' ? (light ? 'light' : 'dark') : t;
      var wv = window.chrome && window.chrome.webview;
      if (!wv) return;
      var pending = new Map(), next = 1;
      window.webkit = window.webkit || {};
      window.webkit.messageHandlers = window.webkit.messageHandlers || {};
      window.webkit.messageHandlers.sdr = {
        postMessage: function (msg) {
          return new Promise(function (resolve, reject) {
            var id = next++;
            pending.set(id, { resolve: resolve, reject: reject });
            wv.postMessage({ id: id, msg: msg });
          });
        }
      };
      {{(chrome ? """
      window.__sdrWindow = {
        maximized: false,
        control: function (action) { wv.postMessage({ win: 'control', action: action }); },
        startDrag: function () { wv.postMessage({ win: 'drag' }); }
      };
      """ : "")}}
      wv.addEventListener('message', function (e) {
        var d = e.data;
        if (!d) return;
        if (d.reply) {
          var p = pending.get(d.reply);
          if (!p) return;
          pending.delete(d.reply);
          if (d.error != null) p.reject(new Error(d.error)); else p.resolve(d.value === undefined ? null : d.value);
        } else if (d.event) {
          if (window.__sdrEmit) window.__sdrEmit(d.event);
        } else if (d.windowState && window.__sdrWindow) {
          window.__sdrWindow.maximized = !!d.windowState.maximized;
          window.dispatchEvent(new CustomEvent('sdr-window-state', { detail: d.windowState }));
        }
      });
    })();
    """;
}
