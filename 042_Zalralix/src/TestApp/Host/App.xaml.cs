using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using CorUI;
using CorUI.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalralix;
using Zalralix.Host;
using Zalralix.Host.Localization;
using Zalralix.Host.Services;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Services;
using Zalralix.Services;
using Zalralix.Services.Intents.External;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.Vault.Database.Exceptions;

namespace TestApp.Host;

public partial class App : Application
{
    /// <summary>
    /// Continuations run asynchronously so that completing this from OnStartup does not run a
    /// queued HandleExternal inline on the UI thread. Arguments forwarded before the services exist
    /// wait here until the host is built.
    /// </summary>
    private readonly TaskCompletionSource<IExternalRequests> _externalRequests = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private IHost? _host;

    /// <summary>How often Velopack is checked for a new release while the app is running.</summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    private CrashHandler? _crashHandler;

    /// <summary>
    /// async void: startup continues after the database wait while WPF treats OnStartup as
    /// finished.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Applied before anything shows text, so the splash screen and dialogs use the chosen
        // culture.
        CultureResolver.Apply(e.Args);

        base.OnStartup(e);

        // A second launch forwards its arguments to us instead of opening its own window.
        SingleInstance.Listen(arguments => Dispatcher.Invoke(() =>
        {
            BringToForeground();
            _ = HandleExternal(arguments);
        }));
        AppActivation.Handler = () => Dispatcher.BeginInvoke(BringToForeground);

        // Show the splash screen immediately
        SplashScreenWindow splash = new();
        splash.Show();

        // Create and configure the host
        HostApplicationBuilder builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();

        // Register all services
        CorUI.Wpf.ServiceCollectionExtensions.AddWpf(builder.Services,
            Path.Combine(Constants.ApplicationConfigPath, "view-storage.json"));
        ZalralixHostApp.RegisterServices(builder);

        _host = builder.Build();

        // Persist what goes wrong from here on, to disk rather than only to the log where it cannot be found afterwards.
        _crashHandler = ZalralixHostApp.AttachCrashHandling(_host.Services);
        // Attached only after the crash handler exists; an exception before that is not handled
        // here.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Catch a stalled UI thread while the session is still alive, naming the component the time is spent in.
        DispatcherStallWatchdog.Start(
            Dispatcher,
            _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Zalralix.Host.UiThread"));

        var splashService = _host.Services.GetRequiredService<SplashService>();
        // Closing runs on the UI thread because the close can come from any thread.
        splashService.Attach(() => Dispatcher.Invoke(splash.Close));

        // Give up after 30 seconds if no service called Close
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => splashService.Close());

        // Localization is set up before the database wait, whose failure dialog reads localized
        // text.
        ZalralixHostApp.ConfigureLocalization(_host.Services);

        // Wait for the database before starting the services that read it.
        if (!await EnsureDatabaseAvailable(splashService))
            return;

        // Start all background services
        ZalralixHostApp.StartBackgroundServices(_host.Services);

        // Only now are arguments handled, including any a second launch forwarded during startup.
        _externalRequests.TrySetResult(_host.Services.GetRequiredService<IExternalRequests>());
        _ = HandleExternal(e.Args);
        // Not awaited; hosted services start alongside opening the window.
        _ = _host.StartAsync();

        // Velopack has to be checked at least every couple of hours; the app otherwise only consults it on start.
        _ = CheckForUpdates(_host.Services.GetRequiredService<IUpdateService>());

        // Open the window. Has to trigger later otherwise it sometimes doesn't show
        ICorUIApplication corApp = _host.Services.GetRequiredService<ICorUIApplication>();
        // Run on the thread pool so startup does not wait on the window; any exception is logged
        // here rather than lost.
        _ = Task.Run(async () =>
        {
            try
            {
                // Force window service construction to register WindowsChanged handler
                _host.Services.GetRequiredService<CorUI.Services.Window.IWindowService>();
                await corApp.StartWindow.Open();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Error while opening start window");
            }
        });
    }

    /// <summary>
    /// Re-checks Velopack on a timer for as long as the application runs. The update feed only updates the application on
    /// a launch, and an application left open all day is no launch at all.
    /// </summary>
    private static async Task CheckForUpdates(IUpdateService updates)
    {
        // The first check runs straight away; the timer only adds checks every six hours after it.
        await updates.CheckForUpdate();

        using PeriodicTimer timer = new(UpdateCheckInterval);
        // Never ends while the application runs, because the timer is not disposed until this
        // method returns.
        while (await timer.WaitForNextTickAsync())
        {
            // Only look again while no update is under way.
            if (updates.Stage == UpdateStage.Idle)
                await updates.CheckForUpdate();
        }
    }

    /// <summary>
    /// Opens whatever the user handed us as the start argument, once its handler is available.
    /// </summary>
    private async Task HandleExternal(string[] arguments)
    {
        try
        {
            IExternalRequests requests = await _externalRequests.Task;
            await requests.Handle(arguments);
        }
        catch (Exception e)
        {
            RLog.Error(e, "Handling the start arguments failed");
        }
    }

    /// <summary>
    /// Opens the database, stopping the start when another process holds it rather than failing outright.
    /// </summary>
    /// <remarks>
    /// Returns <c>false</c> when the application is shutting down.
    /// </remarks>
    private async Task<bool> EnsureDatabaseAvailable(SplashService splashService)
    {
        IDbProvider provider = _host!.Services.GetRequiredService<IDbProvider>();

        try
        {
            provider.Initialize();
            await provider.WaitForInitialization();
            return true;
        }
        catch (VaultFileAccessException e)
        {
            RLog.Error(e, "Database is locked by another process; aborting startup");
            splashService.Close();
            MessageBox.Show(RText.Get("DatabaseLockedMessage"), RText.Get("DatabaseLockedTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown returns before OnExit has run, so the caller must stop the start on false.
            Shutdown();
            return false;
        }
        catch (Exception e)
        {
            RLog.Error(e, "Database initialization failed");
            // Any failure other than a lock lets the start go on, so the background services start
            // against a database that failed to initialize.
            return true;
        }
    }

    /// <summary>
    /// Catches whatever escapes event handling, so the session is reported and closed instead of vanishing.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // WPF reports a handler that throws as a TargetInvocationException, and the cause is what is of interest.
        Exception cause = e.Exception is TargetInvocationException { InnerException: { } inner } ? inner : e.Exception;

        // A WebView2 being torn down is expected; terminating on it would close the application for a view that was
        // only ever navigating away.
        if (e.Handled || _crashHandler == null || WindowedWpfWebViewManager.IsTornDown(cause))
            return;

        e.Handled = true;
        // Handled is set first so WPF does not also treat the exception as unhandled.
        _crashHandler.Terminate("Dispatcher", e.Exception);
    }

    /// <summary>
    /// The host is stopped on a nested message pump, so it has stopped before base.OnExit runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // When the ElementsHub was started by this session, ask whether to stop it.
        if (_host?.Services.GetService<IElementsHubService>() is ElementsHubService { StartedHub: true } elementsHub
            && ShouldStopHub(elementsHub.ExitBehavior))
        {
            // Shown rather than only logged: a hub is left running for as long as its host lives, and silence reads as a
            // hub that never stops.
            SplashScreenWindow stopping = new();
            stopping.SetStatus(RText.Get("StoppingElementsHub"));
            stopping.Show();

            // Wait on a nested message pump rather than `Wait()`, which would freeze the splash screen while the host
            // shuts down.
            DispatcherFrame frame = new();
            // The continuation runs on the thread pool and only clears the frame flag, which lets
            // PushFrame return whether the stop succeeded or threw.
            _ = Task.Run(() => elementsHub.StopStartedHub()).ContinueWith(_ => frame.Continue = false,
                TaskScheduler.Default);
            Dispatcher.PushFrame(frame);

            stopping.Close();
        }

        if (_host is not null)
        {
            AppEvents.RaiseShutdownEvent();

            IHost host = _host;
            DispatcherFrame stopFrame = new();
            _ = Task.Run(() => host.StopAsync()).ContinueWith(_ => stopFrame.Continue = false,
                TaskScheduler.Default);
            Dispatcher.PushFrame(stopFrame);
            _host.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Asks about the ElementsHub unless the behaviour is fixed to one answer.
    /// </summary>
    private static bool ShouldStopHub(ElementsHubExitBehavior behavior) => behavior switch
    {
        ElementsHubExitBehavior.Ask => MessageBox.Show(RText.Get("StopElementsHubQuestion"), RText.Get("StopElementsHubTitle"),
                 MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes,
        ElementsHubExitBehavior.KeepRunning => false,
        _ => true
    };

    /// <summary>
    /// Unminimizes and focuses a running window, to surface the view of a duplicate launch instead of a new one.
    /// </summary>
    private void BringToForeground()
    {
        // A visible top-level window is preferred; otherwise any window, even a hidden or owned
        // one, is used.
        Window? window = Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && w.Owner == null)
            ?? Windows.OfType<Window>().FirstOrDefault();
        if (window == null) return;

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Show();
        window.Activate();

        // Windows may refuse to move a window to the foreground. Attaching to the input queue of the foreground
        // thread makes Windows treat this thread as the one bringing the window forward.
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A zero handle means the window has no native window yet, so there is nothing to force
        // forward.
        if (handle == IntPtr.Zero || SetForegroundWindow(handle))
            return;

        uint toThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint fromThread = GetCurrentThreadId();
        // A thread cannot attach its input to itself, and 0 means no foreground window could be
        // resolved.
        if (toThread == 0 || toThread == fromThread)
            return;

        if (AttachThreadInput(fromThread, toThread, true))
        {
            try
            {
                SetForegroundWindow(handle);
                window.Activate();
            }
            finally
            {
                // The input queues stay attached until detached, so the finally undoes the attach
                // even when activation throws.
                AttachThreadInput(fromThread, toThread, false);
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
}
