/*
 * Hosts a Blazor page in a WebView2 inside a borderless WPF window, and draws its own native
 * caption, backdrop and startup screen until the page reports that it is ready. The constructor
 * sizes the window, sets up WindowChrome and the startup chrome, then starts StartWebViewAsync
 * without waiting for it. That method prepares the WebView2, installs the file-drop script, builds
 * the WindowedWpfWebViewManager and subscribes to its events. Window commands, theme notices and
 * the bridge-ready signal are queued onto the dispatcher, and bridge-ready swaps the hidden
 * WebView in for the startup chrome. OnSourceInitialized attaches the backdrop and a clipboard
 * listener once the native handle exists, and Dispose unhooks the system, manager and native
 * subscriptions and then disposes the service scope the window was given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using CorUI.Services.StaticWebAssets;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using CorUI.Wpf.Helper;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace CorUI.Wpf
{
    public partial class BlazorHostWindow : Window, IDisposable
    {
        /// <summary>
        /// Delay before the startup word and logo fade in; a page whose bridge becomes ready within
        /// 750 ms removes the startup chrome first, so the word never appears.
        /// </summary>
        private static readonly TimeSpan StartupNoticeDelay = TimeSpan.FromMilliseconds(750);
        /// <summary>
        /// The scope the window was created with; the logging, hosting, drop and clipboard services
        /// are all resolved from it, and Dispose disposes it near the end.
        /// </summary>
        private readonly IServiceScope _scope;
        private readonly BlazorWebViewOptions _options;
        private readonly WebView2HostingService _webViewHosting;
        /// <summary>
        /// Path handed to the manager's StartAsync as the first page to load.
        /// </summary>
        private readonly string _targetPath;
        private readonly WindowConfiguration _config;
        /// <summary>
        /// Set first thing in Dispose; queued dispatcher callbacks and the startup timer check it
        /// so they do nothing on a torn-down window.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Guards against subscribing to Application.DispatcherUnhandledException twice, and
        /// records whether Dispose has anything to remove.
        /// </summary>
        private bool _dispatcherHandlerAttached;
        private readonly WebView2 _webView;
        /// <summary>
        /// Stays null until StartWebViewAsync builds it; if startup fails before then, Dispose
        /// skips the manager teardown.
        /// </summary>
        private WindowedWpfWebViewManager? _manager;
        /// <summary>
        /// Width of the invisible resize band that WindowChrome keeps around the edge when resizing
        /// is allowed.
        /// </summary>
        private const int ResizeBorderThicknessPx = 4;
        private const int WmClipboardUpdate = 0x031D;
        /// <summary>
        /// Source the clipboard hook is added to; kept so Dispose can remove the same hook.
        /// </summary>
        private HwndSource? _hwndSource;
        /// <summary>
        /// The window handle registered with AddClipboardFormatListener, kept so the listener can
        /// be removed through the same handle.
        /// </summary>
        private nint _clipboardHandle;
        private StartupCaptionButtons? _startupButtons;
        /// <summary>
        /// True only when WindowBackdrop.TryApply succeeded; theme changes then go to the backdrop
        /// itself instead of to a fallback background.
        /// </summary>
        private bool _backdropApplied;
        /// <summary>
        /// Holds "dark", "light" or any other text, which ResolveIsDark reads as following the
        /// system setting; it is loaded from ThemePreference and replaced by theme notices from the
        /// page.
        /// </summary>
        private string _themeMode;
        private TextBlock? _startupNotice;
        private StackPanel? _startupWord;
        private DispatcherTimer? _startupNoticeTimer;
        /// <summary>
        /// Timer running from the start of WebView setup; it is assigned only after startup
        /// finishes and cleared on the first bridge-ready, so "Page ready" is logged at most once.
        /// </summary>
        private System.Diagnostics.Stopwatch? _startup;

        // Dropped files reach the page's script, which posts them back under this message; the
        // script is added to every document before that document's own script runs.
        private const string FileDropMessage = "corui-file-drop";

        /// <summary>
        /// Runs in every document. It tracks nested dragenter and dragleave with a depth counter,
        /// so the corui-dragging-files class is removed only when the drag has left the last
        /// element. It posts dropped files with postMessageWithAdditionalObjects, so the host
        /// receives them as file objects that carry their paths.
        /// </summary>
        private const string FileDropScript = """
(() => {
    let depth = 0;
    const root = () => document.documentElement;
    const hasFiles = event => !!event.dataTransfer && Array.from(event.dataTransfer.types || []).includes("Files");
    const clear = () => { depth = 0; root()?.classList.remove("corui-dragging-files"); };
    window.addEventListener("dragenter", event => {
        if (!hasFiles(event)) { return; }
        depth++;
        root()?.classList.add("corui-dragging-files");
    });
    window.addEventListener("dragleave", event => {
        if (!hasFiles(event)) { return; }
        depth = Math.max(0, depth - 1);
        if (depth === 0) { clear(); }
    });
    // Drags inside the page (reordering rows, say) are the page's own business. From outside,
    // text may be dropped into a text field or wherever the page takes it; anything else (a
    // link, an image) is refused, or the browser would navigate the window to it.
    let internal = false;
    window.addEventListener("dragstart", () => { internal = true; }, true);
    window.addEventListener("dragend", () => { internal = false; }, true);
    const editable = target => !!target && (target.isContentEditable || /^(INPUT|TEXTAREA)$/.test(target.tagName));
    window.addEventListener("dragover", event => {
        if (internal || event.defaultPrevented) { return; }
        if (!hasFiles(event)) {
            if (!editable(event.target)) {
                event.preventDefault();
                event.dataTransfer.dropEffect = "none";
            }
            return;
        }
        event.preventDefault();
        event.dataTransfer.dropEffect = "copy";
    });
    window.addEventListener("drop", event => {
        if (internal) { internal = false; return; }
        if (!hasFiles(event)) {
            if (!editable(event.target)) { event.preventDefault(); }
            return;
        }
        event.preventDefault();
        clear();
        const files = event.dataTransfer.files;
        if (files && files.length > 0 && window.chrome?.webview?.postMessageWithAdditionalObjects) {
            window.chrome.webview.postMessageWithAdditionalObjects("corui-file-drop", files);
        }
    });
    window.addEventListener("dragend", clear);
})();
""";
        /// <summary>
        /// Builds the window from config and the given scope; WebView startup begins here but is
        /// not awaited, so the constructor returns with the startup chrome showing.
        /// </summary>
        public BlazorHostWindow(IServiceScope scope, BlazorWebViewOptions options, string targetPath, WindowConfiguration config)
        {
            // Loaded before any chrome is built, because InitializeStartupChrome and the WebView's
            // default background both call ResolveIsDark.
            _themeMode = ThemePreference.Load();
            _scope = scope;
            _options = options;
            _webViewHosting = scope.ServiceProvider.GetRequiredService<WebView2HostingService>();
            _targetPath = targetPath;
            _config = config;

            // Creates the named elements WebViewHost and StartupChrome that the rest of the
            // constructor fills, so it has to run before either of them is touched.
            InitializeComponent();

            Width = config.Width;
            Height = config.Height;

            // Clamped now so the first layout already fits the monitor; the Loaded handler fits
            // the window again once it is placed, and display changes refit it.
            WindowFit.ClampSizeToWorkArea(this);
            Loaded += OnFitToWorkArea;
            // SystemEvents events are static and keep the window reachable while subscribed, which
            // is why Dispose removes both handlers.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            if (!string.IsNullOrWhiteSpace(config.Title))
            {
                Title = config.Title;
            }

            ResizeMode = config.CanResize ? ResizeMode.CanResize : ResizeMode.NoResize;

            // With a supported backdrop, a bottom glass inset of 10000 units is larger than any
            // window height, so the glass frame covers the whole client area and the backdrop
            // shows through; otherwise a one-unit inset keeps only a thin frame edge.
            int backdropMarginInsetPx = WindowBackdrop.IsSupported(config.WindowsWindowOptions.Backdrop) ? 10000 : 1;
            // CaptionHeight 0 and no Aero caption buttons leave the title-bar area entirely to the
            // page and the startup chrome; the resize band is removed when resizing is off.
            var chrome = new WindowChrome
            {
                CaptionHeight = 0,
                CornerRadius = SystemParameters.WindowCornerRadius,
                GlassFrameThickness = new Thickness(0, 0, 0, backdropMarginInsetPx),
                ResizeBorderThickness = config.CanResize ? new Thickness(ResizeBorderThicknessPx) : new Thickness(0),
                UseAeroCaptionButtons = false,
            };
            WindowChrome.SetWindowChrome(this, chrome);
            StateChanged += OnStateChanged;

            // Lets this window swallow the disposed-WebView exceptions that can surface while it
            // is closing.
            AttachDispatcherExceptionHandler();
            // Needed for OnDragOver and OnDrop to be called for drags that reach the window
            // outside the WebView.
            AllowDrop = true;

            InitializeStartupChrome();

            // Created in code and added to WebViewHost; StartWebViewAsync hides it as soon as its
            // core exists, and it stays hidden until the bridge reports ready.
            _webView = new WebView2();
            WebViewHost.Children.Add(_webView);
            // Fire-and-forget: StartWebViewAsync catches and logs its own failures, so the
            // discarded task does not carry an exception out.
            _ = StartWebViewAsync(_webView);
        }

        // The native caption over the WebView until the page has rendered: the title bar, the
        // app's own surface colour, its own word. A configured logo sits above that word. The
        // word waits out a short delay as well, so a start that is quick enough never shows it.
        private void InitializeStartupChrome()
        {
            // Falls back to the window title; when both are blank the word is empty, and without a
            // logo no timer starts, so the panel stays transparent.
            string startupWord = string.IsNullOrWhiteSpace(_config.WindowsWindowOptions.StartupMessage)
                ? _config.Title
                : _config.WindowsWindowOptions.StartupMessage;
            _startupNotice = new TextBlock
            {
                Text = startupWord,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                Foreground = new SolidColorBrush(ResolveIsDark()
                    ? System.Windows.Media.Color.FromRgb(0x9A, 0xA4, 0xAE)
                    : System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x7A)),
            };
            // Starts at opacity 0; only the delay timer raises it to 1.
            _startupWord = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
            };

            var logo = LoadStartupLogo();
            if (logo is not null)
            {
                var logoImage = new Image
                {
                    Source = logo,
                    Width = 72,
                    Height = 72,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 14),
                };
                // High-quality scaling keeps the logo from looking soft at this size.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                    logoImage, System.Windows.Media.BitmapScalingMode.HighQuality);
                _startupWord.Children.Add(logoImage);
            }
            _startupWord.Children.Add(_startupNotice);
            StartupChrome.Children.Add(_startupWord);

            // Example: with no logo and an empty word nothing visible would appear, so no timer is
            // created at all.
            if (logo is not null || !string.IsNullOrWhiteSpace(startupWord))
            {
                _startupNoticeTimer = new DispatcherTimer { Interval = StartupNoticeDelay };
                // The timer fires once, because it stops itself on the first tick; OnBridgeReady
                // stops and drops it if the page is ready first.
                _startupNoticeTimer.Tick += (_, _) =>
                {
                    _startupNoticeTimer?.Stop();
                    if (!_disposed && _startupWord is not null)
                    {
                        _startupWord.Opacity = 1;
                    }
                };
                _startupNoticeTimer.Start();
            }

            // Maximize is offered only when the window can both maximize and resize, which matches
            // the double-click rule in OnStartupChromeMouseDown; button clicks go through the same
            // command path as the page's own caption.
            _startupButtons = new StartupCaptionButtons(
                _config.ShowMinimizeButton && _config.CanMinimize,
                _config.ShowMaximizeButton && _config.CanMaximize && _config.CanResize,
                _config.ShowCloseButton,
                OnWindowCommandRequested);
            StartupChrome.Children.Add(_startupButtons.Root);

            // Sets the button mode, word colour and background together, using the same call that
            // later theme changes use.
            ApplyStartupChromeTheme();

            // Both mouse handlers are removed again by OnBridgeReady once the startup chrome
            // collapses.
            if (_config.EnableDrag)
            {
                StartupChrome.MouseLeftButtonDown += OnStartupChromeMouseDown;
            }
            StartupChrome.MouseRightButtonUp += OnStartupChromeRightClick;
        }

        /// <summary>
        /// Drags the window from the startup chrome; a double click toggles maximize only where
        /// maximizing is allowed, and otherwise does nothing.
        /// </summary>
        private void OnStartupChromeMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (_config.CanMaximize && _config.CanResize)
                {
                    OnWindowCommandRequested("maximize");
                }
                return;
            }
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, for instance after a fast release; that case is ignored.
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OnStartupChromeRightClick(object sender, MouseButtonEventArgs e)
        {
            // Shows the native system menu at the click point, converted from window coordinates
            // to screen coordinates.
            SystemCommands.ShowSystemMenu(this, PointToScreen(e.GetPosition(this)));
        }

        /// <summary>
        /// Called at startup and again on each theme change.
        /// </summary>
        private void ApplyStartupChromeTheme()
        {
            bool isDark = ResolveIsDark();
            _startupButtons?.SetDarkMode(isDark);
            if (_startupNotice is not null)
            {
                _startupNotice.Foreground = new SolidColorBrush(isDark
                    ? System.Windows.Media.Color.FromRgb(0x9A, 0xA4, 0xAE)
                    : System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x7A));
            }
            // Background precedence: a configured startup colour first, then transparent so a
            // supported backdrop shows through, otherwise the fallback background for the theme.
            StartupChrome.Background = StartupBackground(isDark)
                ?? (WindowBackdrop.IsSupported(_config.WindowsWindowOptions.Backdrop)
                    ? System.Windows.Media.Brushes.Transparent
                    : WindowBackdrop.GetFallbackBackground(isDark));
        }

        // The surface the window starts on, under that theme - null when none is configured, and
        // a bad value reads only as no value, since a fault here would lose the start the user is
        // waiting on.
        private System.Windows.Media.Color? StartupColour(bool dark)
        {
            // Picks the light or dark setting according to the requested theme, so each theme can
            // start on its own colour.
            var wanted = dark
                ? _config.WindowsWindowOptions.StartupBackgroundDark
                : _config.WindowsWindowOptions.StartupBackgroundLight;
            if (string.IsNullOrWhiteSpace(wanted))
            {
                return null;
            }
            try
            {
                // ColorConverter accepts named colours and hex forms such as "#202020"; a string
                // it cannot parse throws FormatException, which is logged here and not raised.
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(wanted);
            }
            catch (FormatException)
            {
                Logger()?.LogWarning("Startup background {Value} is not a colour; leaving the starting surface as it was.", wanted);
                return null;
            }
        }

        // The brush that colour becomes, when one is configured; null leaves the choice to the caller.
        private System.Windows.Media.Brush? StartupBackground(bool dark)
        {
            var configured = StartupColour(dark);
            return configured is { } color ? new SolidColorBrush(color) : null;
        }

        // The configured icon for the wait. Nothing when none is configured, there is no file or
        // the file is bad - the method exists to keep the start working, not to make it fail.
        private System.Windows.Media.Imaging.BitmapImage? LoadStartupLogo()
        {
            var configured = _config.WindowsWindowOptions.StartupLogoPath;
            if (string.IsNullOrWhiteSpace(configured))
            {
                return null;
            }
            // A relative path such as "assets/logo.png" is resolved under
            // AppContext.BaseDirectory, not under the working directory.
            string absolute = System.IO.Path.IsPathRooted(configured)
                ? configured
                : System.IO.Path.Combine(AppContext.BaseDirectory, configured);
            try
            {
                if (!System.IO.File.Exists(absolute))
                {
                    Logger()?.LogWarning("Startup logo {Path} is not there; the starting window says its word alone.", absolute);
                    return null;
                }
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards; Freeze then lets the image be shared across threads.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception exception) when (exception is NotSupportedException or System.IO.IOException or UriFormatException)
            {
                Logger()?.LogWarning(exception, "Startup logo {Path} could not be read.", absolute);
                return null;
            }
        }

        /// <summary>
        /// Resolved anew on each call, and null when no logger factory is registered, which is why
        /// every use goes through a null-conditional call.
        /// </summary>
        private ILogger? Logger() => _scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger("CorUI.Wpf.BlazorHostWindow");

        /// <summary>
        /// Brings up WebView2 step by step and logs the elapsed time after each step: background
        /// colour, shared environment, core control, file-drop script and handlers, content
        /// provider and manager, first navigation, and console forwarding. Any failure is logged
        /// and leaves the startup chrome in place.
        /// </summary>
        private async Task StartWebViewAsync(WebView2 webView)
        {
            var logger = _scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger("CorUI.Wpf.BlazorHostWindow");
            try
            {
                // The default background is set before the core is created, so the blank view
                // already matches the startup surface. A configured colour wins, then the fallback
                // brush when no backdrop is supported; a supported backdrop leaves the default
                // alone.
                var startupColour = StartupColour(ResolveIsDark());
                if (startupColour is { } colour)
                {
                    // Alpha is forced to 255, so any transparency in the configured colour is
                    // dropped.
                    _webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, colour.R, colour.G, colour.B);
                }
                else if (!WindowBackdrop.IsSupported(_config.WindowsWindowOptions.Backdrop))
                {
                    var fallback = ((System.Windows.Media.SolidColorBrush)WindowBackdrop.GetFallbackBackground(ResolveIsDark())).Color;
                    _webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, fallback.R, fallback.G, fallback.B);
                }
                var startup = System.Diagnostics.Stopwatch.StartNew();
                var environment = await _webViewHosting.GetEnvironmentAsync();
                logger?.LogInformation("WebView2 environment ready after {Elapsed} ms; rendering: {Mode}.", startup.ElapsedMilliseconds, GpuCapability.IsHardwareAccelerated ? "GPU" : "software (no hardware acceleration)");
                // Retries while a previous run still holds the profile; see EnsureCoreWebView2.
                await EnsureCoreWebView2(webView, environment, logger);
                logger?.LogInformation("WebView2 control ready after {Elapsed} ms.", startup.ElapsedMilliseconds);
                // Kept hidden behind the startup chrome until OnBridgeReady makes it visible.
                webView.Visibility = Visibility.Hidden;
                var coreWebView2 = webView.CoreWebView2!;
                webView.AllowExternalDrop = true;
                // Awaited before any navigation, so the file-drop script is in place for the first
                // document.
                await coreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(FileDropScript);
                coreWebView2.WebMessageReceived += OnPageMessage;
                coreWebView2.NavigationStarting += OnNavigationStarting;
                coreWebView2.ProcessFailed += (_, e) => logger?.LogError("WebView2 process failed (kind={Kind}, reason={Reason}).", e.ProcessFailedKind, e.Reason);

                // Files are served from the content root first; CompositeFileProvider returns the
                // first provider that has a given path, so the manifest assets only supply what
                // the content root lacks.
                IFileProvider provider = new PhysicalFileProvider(_options.ContentRoot);
                // Outside a publish, _content/* is found through the build's static web asset manifest.
                if (ManifestStaticWebAssetFileProvider.TryLoadForEntryAssembly() is { } assets)
                {
                    provider = new CompositeFileProvider(provider, assets);
                }
                var manager = new WindowedWpfWebViewManager(
                    webView,
                    _scope.ServiceProvider,
                    provider,
                    _options.RelativeHostPath,
                    _options.RootComponent,
                    _config,
                    logger);
                _manager = manager;
                logger?.LogInformation("WebView2 manager built after {Elapsed} ms.", startup.ElapsedMilliseconds);

                // Subscribed before StartAsync, so no command, bridge signal or notice from the
                // first page load is missed; Dispose removes the same three handlers.
                manager.WindowCommandRequested += OnWindowCommandRequested;
                manager.BridgeReady += OnBridgeReady;
                manager.HostNotification += OnHostNotification;

                await manager.StartAsync(_targetPath);
                logger?.LogInformation("WebView2 navigation started after {Elapsed} ms.", startup.ElapsedMilliseconds);

                await WebViewConsoleLogger.Attach(coreWebView2, logger);
                logger?.LogInformation("WebView2 console attached after {Elapsed} ms.", startup.ElapsedMilliseconds);
                // Published only at this point, so a bridge-ready signal that arrives earlier logs
                // no page-ready time.
                _startup = startup;
                // Brings the page's maximized class in line with a window whose state may already
                // have changed during startup.
                SyncMaximizedClass();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "WebView2 initialization failed.");
            }
        }

        /// <summary>
        /// Shared by the page and the startup caption buttons, and queued on the window's
        /// dispatcher so it runs on the UI thread whatever thread raised it. "maximize" toggles
        /// between maximized and normal, "resize:" followed by an edge name starts a native resize,
        /// and other commands are ignored.
        /// </summary>
        private void OnWindowCommandRequested(string command)
        {
            Dispatcher.BeginInvoke(() =>
            {
                switch (command)
                {
                    case "minimize":
                        WindowState = WindowState.Minimized;
                        break;
                    case "maximize":
                        WindowState = WindowState == WindowState.Maximized
                            ? WindowState.Normal
                            : WindowState.Maximized;
                        break;
                    case "close":
                        Close();
                        break;
                    default:
                        if (command.StartsWith("resize:", StringComparison.Ordinal))
                        {
                            // Example: "resize:topleft" passes "topleft", which maps to HtTopLeft.
                            StartNativeResize(command.Substring("resize:".Length));
                        }
                        break;
                }
            });
        }

        // Starts the OS interactive resize from one of the eight edges or corners, using
        // the current cursor position (WM_NCLBUTTONDOWN hands the drag to the operating system,
        // which owns the resize until release and so is not subject to the WebView's mouse
        // capture). Only for a live window in its normal state: not while disposing, and not
        // when resizing is off.
        private void StartNativeResize(string edge)
        {
            if (_disposed || !_config.CanResize || WindowState != WindowState.Normal)
            {
                return;
            }

            // The handle is zero until the native window exists, and no resize is started then.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero || !GetCursorPos(out var cursor))
            {
                return;
            }

            // Unknown edge names map to 0, which matches none of the hit-test codes here, so they
            // are ignored.
            int hitTest = edge switch
            {
                "left" => HtLeft,
                "right" => HtRight,
                "top" => HtTop,
                "topleft" => HtTopLeft,
                "topright" => HtTopRight,
                "bottom" => HtBottom,
                "bottomleft" => HtBottomLeft,
                "bottomright" => HtBottomRight,
                _ => 0,
            };
            if (hitTest == 0)
            {
                return;
            }

            // Releases this thread's mouse capture so the system can take over the drag.
            ReleaseCapture();
            // The cursor position is already in screen coordinates, which is what WM_NCLBUTTONDOWN
            // expects for its point.
            SendMessage(handle, WmNcLButtonDown, (IntPtr)hitTest, MakeLParam(cursor.X, cursor.Y));
        }

        /// <summary>
        /// Packs two coordinates into the low and high words. Example: x 100 and y 200 give (200
        /// &lt;&lt; 16) | 100 = 13107300; a negative x keeps only its low 16 bits, so -5 becomes
        /// 0xFFFB.
        /// </summary>
        private static IntPtr MakeLParam(int x, int y) => (IntPtr)((y << 16) | (x & 0xFFFF));

        /// <summary>
        /// Deferred to Render priority so the new state has taken effect before the margins are
        /// recomputed and the WebView is laid out again; the page's maximized class and the startup
        /// caption's maximize button follow the same state.
        /// </summary>
        private void OnStateChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_disposed) { return; }
                UpdateMaximizedContentInset();
                try
                {
                    // Forces the WebView to remeasure with the new margin; failures here, such as
                    // a WebView that is already torn down, are swallowed.
                    _webView.InvalidateMeasure();
                    _webView.InvalidateArrange();
                    _webView.UpdateLayout();
                }
                catch { }
                SyncMaximizedClass();
                _startupButtons?.SetMaximized(WindowState == WindowState.Maximized);
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Insets both the WebView and the startup chrome by the frame size while the window is
        /// maximized, and clears the inset otherwise; OnDpiChanged passes the new scale explicitly.
        /// </summary>
        private void UpdateMaximizedContentInset(DpiScale? dpiOverride = null)
        {
            if (WindowState != WindowState.Maximized)
            {
                WebViewHost.Margin = new Thickness(0);
                StartupChrome.Margin = new Thickness(0);
                return;
            }

            var dpi = dpiOverride ?? VisualTreeHelper.GetDpi(this);
            // The metrics are requested in physical pixels at this DPI and then divided by the
            // scale to give WPF units. Example: if the two metrics add up to 12 pixels at 144 DPI
            // (scale 1.5), the inset is 8 units.
            uint dpiValue = (uint)dpi.PixelsPerInchX;
            // A maximized window's client area starts the sizing frame plus padded border past
            // the monitor edge, and that frame grows with the display scale.
            double unitsHorizontal = (GetSystemMetricsForDpi(SmCxSizeFrame, dpiValue)
                                      + GetSystemMetricsForDpi(SmCxPaddedBorder, dpiValue)) / dpi.DpiScaleX;
            double unitsVertical = (GetSystemMetricsForDpi(SmCySizeFrame, dpiValue)
                                    + GetSystemMetricsForDpi(SmCxPaddedBorder, dpiValue)) / dpi.DpiScaleY;
            // The native caption stays over the WebView until the page has rendered, so the
            // two have to agree on where the page'll start: the same frame inset is what runs
            // the caption along the top of a maximized window, and without it the caption
            // buttons overlap whatever sits at the page's edge.
            var borderThickness = new Thickness(unitsHorizontal, unitsVertical, unitsHorizontal, unitsVertical);
            WebViewHost.Margin = borderThickness;
            StartupChrome.Margin = borderThickness;
        }

        /// <summary>
        /// Moving to a monitor with a different scale changes the frame size, so the inset is
        /// recomputed with the new DPI.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            if (!_disposed)
            {
                UpdateMaximizedContentInset(newDpi);
            }
        }

        /// <summary>
        /// Mirrors the window state into a maximized class on the page's root element so the page
        /// can adjust its own caption; it does nothing before the core exists or after disposal.
        /// </summary>
        private void SyncMaximizedClass()
        {
            if (_disposed) { return; }
            var coreWebView2 = _webView.CoreWebView2;
            if (coreWebView2 is null) { return; }
            var literal = WindowState == WindowState.Maximized ? "true" : "false";
            try
            {
                // Not awaited, so the try only covers a call that throws immediately.
                coreWebView2.ExecuteScriptAsync($"document.documentElement.classList.toggle('maximized', {literal});");
            }
            catch { }
        }

        /// <summary>
        /// The native handle first exists here, so everything that needs it is done now: the
        /// maximize inset, the caption button state, the executable icon, the backdrop, the
        /// composition background and the clipboard listener.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            UpdateMaximizedContentInset();

            _startupButtons?.SetMaximized(WindowState == WindowState.Maximized);
            WindowIcon.ApplyExecutableIcon(handle);

            _backdropApplied = WindowBackdrop.TryApply(
                handle,
                _config.WindowsWindowOptions.Backdrop,
                ResolveIsDark());
            // The composition target's clear colour is what shows behind the WPF content;
            // transparent lets the backdrop through, and otherwise it paints the fallback colour.
            var source = HwndSource.FromHwnd(handle);
            var target = source?.CompositionTarget;
            if (target is not null)
            {
                target.BackgroundColor = _backdropApplied
                    ? System.Windows.Media.Colors.Transparent
                    : ((System.Windows.Media.SolidColorBrush)WindowBackdrop.GetFallbackBackground(ResolveIsDark())).Color;
            }

            // A backdrop was requested but could not be applied, so the window paints the fallback
            // background itself; with no backdrop requested, the window keeps its own Background.
            if (!_backdropApplied && _config.WindowsWindowOptions.Backdrop != WindowsBackdrop.None)
            {
                Background = WindowBackdrop.GetFallbackBackground(ResolveIsDark());
            }
            _clipboardHandle = handle;
            _hwndSource = HwndSource.FromHwnd(_clipboardHandle);
            // WndProc sees every message sent to the window and acts only on clipboard updates.
            _hwndSource?.AddHook(WndProc);
            // Registers the window for WM_CLIPBOARDUPDATE; Dispose removes the listener through
            // the same handle.
            AddClipboardFormatListener(_clipboardHandle);
        }

        /// <summary>
        /// Handles notices from the page and acts only on "theme:&lt;mode&gt;". Example: "theme:
        /// Dark" becomes "dark", is saved for the next start and is applied on the UI thread.
        /// </summary>
        private void OnHostNotification(string message)
        {
            const string themePrefix = "theme:";
            if (!message.StartsWith(themePrefix, StringComparison.Ordinal))
            {
                return;
            }
            _themeMode = message[themePrefix.Length..].Trim().ToLowerInvariant();
            ThemePreference.Save(_themeMode);
            Dispatcher.BeginInvoke(ApplyThemeToWindow);
        }

        /// <summary>
        /// Only the General category is watched; each such change reapplies the theme, which
        /// matters when the mode follows the system setting.
        /// </summary>
        private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                Dispatcher.BeginInvoke(ApplyThemeToWindow);
            }
        }

        /// <summary>
        /// Runs on the dispatcher and returns early before the handle exists or after disposal. The
        /// startup chrome is retinted each time; then either the applied backdrop switches mode,
        /// or, if a backdrop was requested but not applied, the fallback background is replaced.
        /// </summary>
        private void ApplyThemeToWindow()
        {
            if (_disposed)
            {
                return;
            }
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            bool isDark = ResolveIsDark();
            ApplyStartupChromeTheme();
            if (_backdropApplied)
            {
                WindowBackdrop.ApplyDarkMode(handle, isDark);
                return;
            }
            if (_config.WindowsWindowOptions.Backdrop != WindowsBackdrop.None)
            {
                Background = WindowBackdrop.GetFallbackBackground(isDark);
            }
        }

        /// <summary>
        /// An explicit "dark" or "light" choice wins; anything else, including an empty or unknown
        /// mode, follows the system's current setting.
        /// </summary>
        private bool ResolveIsDark() => _themeMode switch
        {
            "dark" => true,
            "light" => false,
            _ => WindowBackdrop.IsSystemUsingDarkMode(),
        };

        /// <summary>
        /// Called when the page's bridge is ready. It logs the startup time once, then, at
        /// ApplicationIdle priority after pending layout and render work, shows the WebView,
        /// collapses the startup chrome and removes its mouse handlers; the word timer is stopped
        /// so it cannot fade in afterwards.
        /// </summary>
        private void OnBridgeReady()
        {
            if (_startup is { } duration)
            {
                _scope.ServiceProvider.GetService<ILoggerFactory>()?
                    .CreateLogger("CorUI.Wpf.BlazorHostWindow")
                    .LogInformation("Page ready after {Elapsed} ms.", duration.ElapsedMilliseconds);
                _startup = null;
            }
            Dispatcher.BeginInvoke(() =>
            {
                if (_disposed)
                {
                    return;
                }
                _startupNoticeTimer?.Stop();
                _startupNoticeTimer = null;
                _webView.Visibility = Visibility.Visible;
                StartupChrome.Visibility = Visibility.Collapsed;
                if (_config.EnableDrag)
                {
                    StartupChrome.MouseLeftButtonDown -= OnStartupChromeMouseDown;
                }
                StartupChrome.MouseRightButtonUp -= OnStartupChromeRightClick;
            }, DispatcherPriority.ApplicationIdle);
        }

        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// The COM error that EnsureCoreWebView2Async gives while the profile is still in use; only
        /// this error is retried.
        /// </summary>
        private const int ResourceInUse = unchecked((int)0x800700AA);
        private const int MaxAttempts = 20;

        /// <summary>
        /// Tries creation up to MaxAttempts times, 500 ms apart. Example: attempts 1 to 19 run
        /// inside the loop and retry on ResourceInUse, and the 20th, after the loop, lets any error
        /// propagate. Any other exception leaves at once.
        /// </summary>
        private static async Task EnsureCoreWebView2(WebView2 webView, CoreWebView2Environment environment, ILogger? logger)
        {
            int attempt = 1;
            while (attempt < MaxAttempts)
            {
                try
                {
                    await webView.EnsureCoreWebView2Async(environment);
                    return;
                }
                catch (COMException ex) when (ex.HResult == ResourceInUse)
                {
                    logger?.LogWarning("WebView2 profile still in use by a previous run, retrying ({Attempt} of {MaxAttempts}).", attempt, MaxAttempts);
                    await Task.Delay(RetryDelay);
                }
                attempt++;
            }
            // A final attempt so any genuine error surfaces.
            await webView.EnsureCoreWebView2Async(environment);
        }

        // A navigation off the app's own origin - a clicked link, a redirect - is cancelled;
        // http, https and mailto targets are handed to the user's default handler rather than
        // replacing the page in place. about:, data: and blob: stay in the view.
        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // An unparsable target, anything under the app's own base address, and the about, data
            // and blob schemes all proceed untouched.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
                || WindowedWpfWebViewManager.AppBaseUri.IsBaseOf(target)
                || target.Scheme is "about" or "data" or "blob")
            {
                return;
            }
            e.Cancel = true;
            if (target.Scheme is "http" or "https" or "mailto")
            {
                try
                {
                    // UseShellExecute hands the address to the shell, which opens it with the
                    // user's default browser or mail client.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    // No handler registered on this machine: nowhere to send the link.
                }
            }
        }

        // Drops arrive here: the file-drop script posts the dropped files over the page's
        // message channel, and their paths go to the drop service.
        private void OnPageMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string? message;
            try
            {
                // Throws ArgumentException when the posted message is not a string, as with JSON
                // posts; those are not drop messages and are skipped.
                message = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            if (message != FileDropMessage || e.AdditionalObjects is not { Count: > 0 } files)
            {
                return;
            }
            // Only file objects with a non-empty path are kept; without paths there is nothing to
            // report.
            var paths = files
                .OfType<CoreWebView2File>()
                .Select(file => file.Path)
                .Where(path => !string.IsNullOrEmpty(path))
                .ToList();
            if (paths.Count > 0)
            {
                // The drop service is optional; when none is registered, the drop is ignored.
                _scope.ServiceProvider.GetService<CorUI.Services.IWindowDropService>()?
                    .NotifyFilesDropped(paths);
            }
        }

        /// <summary>
        /// Files and Unicode text count as droppable; the drag-over effect and the drop handling
        /// check the same two formats.
        /// </summary>
        private static bool HasDroppableData(DragEventArgs e)
            => e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText);

        // Drags that reach the window itself rather than the WebView: files and text are
        // accepted as a copy, anything else is refused.
        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effects = HasDroppableData(e) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            // Drops on the window itself go to the drop service: files first, otherwise text.
            e.Handled = true;
            // Without a registered drop service, the drop is marked handled but otherwise ignored.
            var dropService = _scope.ServiceProvider.GetService<CorUI.Services.IWindowDropService>();
            if (dropService is null)
            {
                return;
            }
            // Example: a drag carrying both a file list and text reports only the files.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)
                && e.Data.GetData(DataFormats.FileDrop) is string[] paths
                && paths.Length > 0)
            {
                dropService.NotifyFilesDropped(paths);
            }
            else if (e.Data.GetDataPresent(DataFormats.UnicodeText)
                && e.Data.GetData(DataFormats.UnicodeText) is string text)
            {
                dropService.NotifyTextDropped(text);
            }
        }

        /// <summary>
        /// Never marks a message handled and always returns zero, so the window's normal processing
        /// continues. The clipboard monitor is told of each change, and its failures are swallowed
        /// so they never escape the window procedure.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmClipboardUpdate)
            {
                try
                {
                    _scope.ServiceProvider.GetService<CorUI.Services.IClipboardMonitor>()?.NotifyChanged();
                }
                catch { }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sequential layout gives two ints in order, which is the shape GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out NativePoint point);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        private const int SmCxSizeFrame = 32;      // width of a sizing border
        private const int SmCySizeFrame = 33;      // height of a sizing border
        private const int SmCxPaddedBorder = 92;   // padded border, added to both

        /// <summary>
        /// Non-client left-button-down; with an edge hit-test code as wParam, it makes the system
        /// begin the matching resize.
        /// </summary>
        private const int WmNcLButtonDown = 0x00A1;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;

        /// <summary>
        /// Subscribes once per window, and only when an Application exists.
        /// </summary>
        private void AttachDispatcherExceptionHandler()
        {
            if (_dispatcherHandlerAttached)
            {
                return;
            }
            var app = Application.Current;
            if (app is null)
            {
                return;
            }
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            _dispatcherHandlerAttached = true;
        }

        private void DetachDispatcherExceptionHandler()
        {
            if (!_dispatcherHandlerAttached)
            {
                return;
            }
            var app = Application.Current;
            if (app is not null)
            {
                app.DispatcherUnhandledException -= OnDispatcherUnhandledException;
            }
            _dispatcherHandlerAttached = false;
        }

        /// <summary>
        /// Swallows only the two exceptions a disposed WebView raises during teardown, matched by
        /// message text after unwrapping a TargetInvocationException; this handler leaves every
        /// other exception as it finds it.
        /// </summary>
        private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var exception = e.Exception;
            if (exception is System.Reflection.TargetInvocationException tie && tie.InnerException is not null)
            {
                exception = tie.InnerException;
            }

            if (exception is ObjectDisposedException ode && ode.Message.Contains("Cannot access a disposed object"))
            {
                e.Handled = true;
                return;
            }

            if (exception is InvalidOperationException ioe
                && ioe.Message.Contains("CoreWebView2 members cannot be accessed after the WebView2 control is disposed."))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs on Loaded, after the window has been placed, to fit it into the monitor's work
        /// area.
        /// </summary>
        private void OnFitToWorkArea(object sender, RoutedEventArgs e)
        {
            WindowFit.FitToWorkArea(this);
        }

        /// <summary>
        /// The refit is queued on the window's dispatcher, and it is skipped when a display change
        /// arrives after disposal.
        /// </summary>
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }
            Dispatcher.BeginInvoke(() => WindowFit.FitToWorkArea(this));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once, because the flag is set before any teardown, and callbacks that are already
        /// queued see it. Each teardown step that can fail sits in its own try, so one failure
        /// cannot stop the later steps; the scope is disposed near the end because the handlers
        /// above resolve services from it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;

            _startupNoticeTimer?.Stop();
            _startupNoticeTimer = null;

            // Removes the handlers the constructor added; the static SystemEvents subscriptions
            // would otherwise keep the window alive.
            StateChanged -= OnStateChanged;
            Loaded -= OnFitToWorkArea;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

            try
            {
                if (_hwndSource is not null)
                {
                    if (_clipboardHandle != IntPtr.Zero)
                    {
                        RemoveClipboardFormatListener(_clipboardHandle);
                    }
                    _hwndSource.RemoveHook(WndProc);
                    _hwndSource = null;
                }
            }
            catch
            {
            }

            try
            {
                if (_manager is not null)
                {
                    _manager.WindowCommandRequested -= OnWindowCommandRequested;
                    _manager.BridgeReady -= OnBridgeReady;
                    _manager.HostNotification -= OnHostNotification;
                    // Shutdown runs before the asynchronous disposal is started.
                    _manager.Shutdown();
                    _manager.DisposeAsync();
                }
            }
            catch
            {
            }

            _manager = null;

            try
            {
                _webView.Dispose();
            }
            catch
            {
            }

            // Disposes the services that were resolved from the window's scope.
            _scope.Dispose();
            // Detached last, so disposed-WebView exceptions raised by the teardown above can still
            // be absorbed until this point.
            DetachDispatcherExceptionHandler();
        }
    }
}
