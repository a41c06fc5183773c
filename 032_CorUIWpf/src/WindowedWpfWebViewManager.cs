using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Services.Errors;
using CorUI.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Extensions.DependencyInjection;
using CorUI.Wpf.Helper;

namespace CorUI.Wpf
{
    /// <summary>
    /// A <see cref="WebViewManager"/> variant that drives the Blazor root component
    /// through <see cref="WindowHost"/> directly on a <see cref="WebView2"/> control,
    /// so the WebView2 fills the entire window and edge-based resize works.
    /// </summary>
    public sealed class WindowedWpfWebViewManager : WebViewManager
    {
        /// <summary>
        /// Fixed origin for all app content; every served request and IPC message is attributed to
        /// this base.
        /// </summary>
        public static readonly Uri AppBaseUri = new("https://0.0.0.0/");

        /// <summary>
        /// Injected on document creation: maps <c>window.external</c> and
        /// <c>window.host.notify</c> onto the <c>chrome.webview</c> message channel,
        /// tags the root element with the platform classes and, for resizable windows,
        /// adds the edge-resize strips.
        /// </summary>
        private const string BridgeScript = """
            (function () {
                window.external = window.external || {};
                window.external.sendMessage = m => window.chrome.webview.postMessage(m);
                window.external.receiveMessage = cb => window.chrome.webview.addEventListener('message', e => cb(e.data));
                // App-level notifications ('ready', 'theme:dark', ...) — same window.host.notify
                // surface the macOS host exposes, so app code needs no platform branches.
                window.host = window.host || {};
                window.host.notify = m => window.chrome.webview.postMessage('corui:notify:' + m);
                // Document-created scripts run before <html> exists in Chromium, so apply the
                // platform classes as soon as the root element appears.
                const apply = () => {
                    if (!document.documentElement) { return false; }
                    document.documentElement.classList.add(__HTML_CLASSES__);
                    return true;
                };
                if (!apply()) {
                    new MutationObserver((_, observer) => {
                        if (apply()) { observer.disconnect(); }
                    }).observe(document, { childList: true });
                }
                // Edge-resize strips, rendered by the page itself: the windowed WebView2 covers the
                // WindowChrome resize border, and native hit-test overlay HWNDs are not composed
                // reliably on every path (they showed as opaque black strips on some machines).
                // Chromium provides the resize cursors via CSS; pointerdown hands the gesture to the
                // host, which runs the native resize loop (corui:resize:<edge>). Hidden while
                // maximized via the host-synced html.maximized class.
                if (__CAN_RESIZE__) {
                    const EDGES = [
                        ['top', 'top:0;left:14px;right:14px;height:6px;cursor:ns-resize'],
                        ['bottom', 'bottom:0;left:14px;right:14px;height:6px;cursor:ns-resize'],
                        ['left', 'left:0;top:14px;bottom:14px;width:6px;cursor:ew-resize'],
                        ['right', 'right:0;top:14px;bottom:14px;width:6px;cursor:ew-resize'],
                        ['topleft', 'top:0;left:0;width:14px;height:14px;cursor:nwse-resize'],
                        ['topright', 'top:0;right:0;width:14px;height:14px;cursor:nesw-resize'],
                        ['bottomleft', 'bottom:0;left:0;width:14px;height:14px;cursor:nesw-resize'],
                        ['bottomright', 'bottom:0;right:0;width:14px;height:14px;cursor:nwse-resize']
                    ];
                    const attachResizeEdges = () => {
                        if (!document.body) { return false; }
                        const sheet = document.createElement('style');
                        sheet.textContent = 'html.maximized .cor-resize-edge { display: none; }';
                        document.head.appendChild(sheet);
                        for (const [edge, style] of EDGES) {
                            const el = document.createElement('div');
                            el.className = 'cor-resize-edge';
                            el.style.cssText = 'position:fixed;z-index:2147483647;background:transparent;app-region:no-drag;-webkit-app-region:no-drag;' + style;
                            el.addEventListener('pointerdown', e => {
                                if (e.button === 0) {
                                    e.preventDefault();
                                    window.chrome.webview.postMessage('corui:resize:' + edge);
                                }
                            });
                            document.body.appendChild(el);
                        }
                        return true;
                    };
                    if (!attachResizeEdges()) {
                        document.addEventListener('DOMContentLoaded', attachResizeEdges);
                    }
                }
            })();
            """;

        private readonly WebView2 _webView;
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        private readonly Type _rootComponentType;
        private readonly WindowConfiguration _config;
        private readonly ILogger? _logger;
        private readonly IUnhandledUiErrorService? _uiErrors;
        private CoreWebView2? _core;
        private bool _firstMessageLogged;
        private volatile bool _shutDown;

        /// <summary>
        /// Raised when the page requests a host window command — a <c>corui:</c>
        /// message posted over the WebView2 message channel (e.g. <c>resize:&lt;edge&gt;</c>),
        /// passed on without the prefix.
        /// </summary>
        public event Action<string>? WindowCommandRequested;

        /// <summary>
        /// Raised once, when the first ordinary IPC message from the page arrives.
        /// </summary>
        public event Action? BridgeReady;

        /// <summary>
        /// Raised for app-level notifications the page posts via <c>window.host.notify</c>,
        /// passed on without the <c>corui:notify:</c> prefix.
        /// </summary>
        public event Action<string>? HostNotification;

        private const bool DevToolsEnabled = false;

        /// <summary>
        /// Names compare case-insensitively. "inspectElement" is listed here but still removed
        /// below, so this set alone does not decide which items survive.
        /// </summary>
        private static readonly HashSet<string> KeptContextMenuItems = new(StringComparer.OrdinalIgnoreCase)
        {
            "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll",
            "undo", "redo", "emoji", "inspectElement"
        };

        /// <summary>
        /// Strips the engine items (Back/Forward/Reload/Save/Print…) from CoreWebView2
        /// context menus. Editable fields and selections keep Cut/Copy/Paste/Select-all/
        /// Undo/Redo/Emoji and spelling items so text editing works; the rest are removed
        /// from <c>MenuItems</c>. When nothing survives, or there is nothing to edit or
        /// copy, the menu is suppressed entirely.
        /// </summary>
        private static void OnContextMenuRequested(
            object? sender, CoreWebView2ContextMenuRequestedEventArgs args)
        {
            CoreWebView2ContextMenuTarget target = args.ContextMenuTarget;
            System.Collections.Generic.IList<CoreWebView2ContextMenuItem> items = args.MenuItems;
            // Walks backwards so RemoveAt does not shift indexes that are still to be visited.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                CoreWebView2ContextMenuItem item = items[i];
                bool keep = item.Kind == CoreWebView2ContextMenuItemKind.Separator
                    || KeptContextMenuItems.Contains(item.Name)
                    || item.Name.StartsWith("spell", StringComparison.OrdinalIgnoreCase);
                // Inspect Element is always dropped, even though it passes the keep test.
                if (!keep || item.Name == "inspectElement")
                {
                    items.RemoveAt(i);
                }
            }

            // Drop orphaned or doubled separators left by the removals above.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                bool isSeparator = items[i].Kind == CoreWebView2ContextMenuItemKind.Separator;
                // Items.Count is re-read on every pass, so a separator left at the end by an
                // earlier removal is still caught. Example: [Copy, Sep, Sep] loses index 2, then
                // index 1 is at the edge and goes too.
                bool atEdge = i == 0 || i == items.Count - 1;
                bool afterSeparator = i > 0 && items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator;
                if (isSeparator && (atEdge || afterSeparator))
                {
                    items.RemoveAt(i);
                }
            }

            // A menu that survives filtering is still hidden unless the target is editable or has
            // a selection.
            bool editable = target.IsEditable || target.HasSelection;
            if (items.Count == 0 || !editable)
            {
                // Handled = true suppresses the menu entirely instead of showing an empty one.
                args.Handled = true;
            }
        }

        public WindowedWpfWebViewManager(
            WebView2 webView,
            IServiceProvider services,
            IFileProvider fileProvider,
            string relativeHostPath,
            Type rootComponentType,
            WindowConfiguration config,
            ILogger? logger = null)
            : base(
                services,
                new CultureAwareDispatcher(
                    Dispatcher.CreateDefault(),
                    services.GetRequiredService<ICultureSwitcher>()),
                AppBaseUri,
                fileProvider,
                new JSComponentConfigurationStore(),
                relativeHostPath)
        {
            _webView = webView;
            _uiDispatcher = webView.Dispatcher;
            _rootComponentType = rootComponentType;
            _config = config;
            _logger = logger;
            _uiErrors = services.GetService<IUnhandledUiErrorService>();
        }

        /// <summary>
        /// Wires up the resource interception, the message channel, the bridge script and
        /// the root component, then navigates to the landing route.
        /// </summary>
        public async Task StartAsync(string targetPath)
        {
            // Requires the control's CoreWebView2 to be initialized already; otherwise the lines
            // below throw a NullReferenceException.
            _core = _webView.CoreWebView2;
            // One filter for every resource context, so requests the manager cannot serve
            // are observable too.
            _core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _core.WebResourceRequested += OnWebResourceRequested;
            _core.WebMessageReceived += OnWebMessageReceived;

            // Non-client region support (caption drag); not available on every WebView2 build.
            try
            {
                _core.Settings.IsNonClientRegionSupportEnabled = true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Non-client region support unavailable; toolbar drag disabled.");
            }

            // Turns off browser shortcuts (reload, find, print and so on) so the page behaves like
            // a desktop window.
            _core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _core.Settings.AreDevToolsEnabled = DevToolsEnabled;
            _core.ContextMenuRequested += OnContextMenuRequested;

            // Example: with a supported backdrop the placeholder becomes 'windows', 'vibrancy'
            // spliced into classList.add; the quotes are added here, so class names must not
            // contain a quote.
            var windowClasses = new List<string> { "windows", "window-buttons-right" };
            if (WindowBackdrop.IsSupported(_config.WindowsWindowOptions.Backdrop))
            {
                // Tags the document so the webview joins the vibrancy-reveal handshake: it
                // paints transparently on supported builds, letting the DWM backdrop show.
                windowClasses.Add("vibrancy");
            }

            string bridgeScript = BridgeScript
                .Replace("__HTML_CLASSES__", string.Join(", ", windowClasses.Select(c => $"'{c}'")))
                .Replace("__CAN_RESIZE__", _config.CanResize ? "true" : "false");

            var started = System.Diagnostics.Stopwatch.StartNew();
            // Must finish before Navigate below, or the first document would load without the
            // bridge and the IPC channel would never connect.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
            _logger?.LogInformation(
                "Windowed manager: bridge script injected after {Elapsed} ms.",
                started.ElapsedMilliseconds);

            var parameters = new Dictionary<string, object?>
            {
                ["RootComponent"] = _rootComponentType,
                ["Config"] = _config,
            };

            // WindowHost is always the root, with the app's component passed to it as a parameter,
            // so window chrome surrounds every page.
            await AddRootComponentAsync(typeof(WindowHost), "#app", ParameterView.FromDictionary(parameters));
            _logger?.LogInformation(
                "Windowed manager: root component added after {Elapsed} ms.",
                started.ElapsedMilliseconds);

            // An empty or blank target path opens the app root.
            var path = string.IsNullOrWhiteSpace(targetPath) ? "/" : targetPath;
            var uri = new Uri(AppBaseUri, path).ToString();
            _logger?.LogInformation(
                "Windowed manager: navigating to {Uri}.",
                uri);
            Navigate(uri);
        }

        /// <summary>
        /// Detaches from the <see cref="CoreWebView2"/> ahead of the control's disposal, so
        /// work queued afterwards does not call into a disposed control.
        /// </summary>
        public void Shutdown()
        {
            // Set first so NavigateCore and SendMessage stop queuing new work before the handlers
            // are detached.
            _shutDown = true;

            if (_core is { } core)
            {
                try
                {
                    core.WebResourceRequested -= OnWebResourceRequested;
                    core.WebMessageReceived -= OnWebMessageReceived;
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex,
                        "Windowed manager: detaching from the WebView2 failed during shutdown.");
                }
            }

            // Also turns the dispatcher-side `_core?.` calls into no-ops.
            _core = null;
        }

        /// <summary>
        /// Navigates on the WebView's dispatcher; skipped once the manager has been shut down.
        /// </summary>
        protected override void NavigateCore(Uri absoluteUri)
        {
            if (_shutDown)
            {
                return;
            }

            _ = _uiDispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread, since shutdown may have run between queuing and
                // execution.
                if (_shutDown)
                {
                    return;
                }

                try
                {
                    _core?.Navigate(absoluteUri.ToString());
                }
                catch (Exception ex) when (IsTornDown(ex))
                {
                    // The window closed between the check above and this dispatcher-side call.
                }
            });
        }

        /// <summary>
        /// Recognizes an unhandled-error notification among the outgoing Blazor messages
        /// (see <see cref="BlazorIpcErrorParser"/>), logs it and, while the window is open,
        /// reports it to the user.
        /// </summary>
        private void ObserveUnhandledUiError(string message)
        {
            if (!BlazorIpcErrorParser.TryParse(message, out UnhandledUiError error))
            {
                return;
            }

            // Errors that arrive after shutdown are only logged, because no window remains to show
            // a dialog.
            if (_shutDown)
            {
                _logger?.LogWarning("Unhandled Blazor error after the window closed: {Message}{NewLine}{StackTrace}", error.Message, Environment.NewLine, error.StackTrace);
            }
            else
            {
                _logger?.LogError("Unhandled Blazor error: {Message}{NewLine}{StackTrace}", error.Message, Environment.NewLine, error.StackTrace);
                _uiErrors?.Report(error);
            }
        }

        protected override void SendMessage(string message)
        {
            // Runs before the shutdown check, so late errors are still logged.
            ObserveUnhandledUiError(message);

            if (_shutDown)
            {
                return;
            }

            // Hops onto the WebView2's dispatcher, so callers on any thread can send.
            _ = _uiDispatcher.InvokeAsync(() =>
            {
                if (_shutDown)
                {
                    return;
                }

                try
                {
                    _core?.PostWebMessageAsString(message);
                }
                catch (Exception ex) when (IsTornDown(ex))
                {
                    // The window closed between the check above and this dispatcher-side call.
                }
            });
        }

        /// <summary>
        /// The control (or its <see cref="CoreWebView2"/>) was torn down with the window.
        /// Safe to ignore.
        /// </summary>
        public static bool IsTornDown(Exception exception)
            => exception is ObjectDisposedException
               || (exception is InvalidOperationException
                   && exception.Message.Contains("after the WebView2 control is disposed"));

        private void OnWebMessageReceived(
            object? sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only documents served from the app origin may use the message channel.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source)
                || Uri.Compare(source, AppBaseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

            string message;
            try
            {
                // Non-string messages throw here and are dropped without comment.
                message = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }

            // Order matters: "corui:notify:" also starts with "corui:", so it must be tested first
            // or notifications would arrive as window commands.
            if (message.StartsWith("corui:notify:", StringComparison.Ordinal))
            {
                HostNotification?.Invoke(message.Substring("corui:notify:".Length));
                return;
            }

            if (message.StartsWith("corui:", StringComparison.Ordinal))
            {
                WindowCommandRequested?.Invoke(message.Substring("corui:".Length));
                return;
            }
            // Only messages without the corui: prefix count as Blazor traffic, so host
            // notifications and resize gestures do not mark the bridge live.
            if (!_firstMessageLogged)
            {
                _firstMessageLogged = true;
                _logger?.LogInformation("Windowed manager: first IPC message from JS received. Bridge is live.");
                BridgeReady?.Invoke();
            }
            MessageReceived(AppBaseUri, message);
        }

        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Requests that arrive after Shutdown cleared the core get no response.
            if (_core is null)
            {
                return;
            }

            bool isNavigation = e.ResourceContext == CoreWebView2WebResourceContext.Document;
            if (TryGetResponseContent(
                    e.Request.Uri,
                    isNavigation,
                    out int statusCode,
                    out string statusMessage,
                    out Stream content,
                    out IDictionary<string, string> headers))
            {
                // WebView2 expects headers as one CRLF-separated string of "Name: value" lines.
                var sb = string.Join("\r\n", headers.Select(h => $"{h.Key}: {h.Value}"));
                e.Response = _core.Environment.CreateWebResourceResponse(content, statusCode, statusMessage, sb);
            }
            else
            {
                // Leaving Response unset means WebView2 handles the request itself; it is only
                // logged.
                _logger?.LogWarning(
                    "Windowed manager: NOT served {Uri} (context {Context}).",
                    e.Request.Uri,
                    e.ResourceContext);
            }
        }
    }
}
