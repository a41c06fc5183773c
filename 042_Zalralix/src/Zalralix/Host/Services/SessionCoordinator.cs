/*
 * Chooses the first window by passing gates in order: first-start setup, terms of use, sign-in,
 * then Home. It follows the account service's StateChanged event and keeps two completion sources
 * that other code awaits. One completes on sign-in and is swapped for a fresh one on sign-out. The
 * other completes once the application is entered, and is swapped again on sign-out or when setup
 * is rerun. Signing in starts outside access (the MCP server, the elements hub and the inline run
 * recorder), and signing out stops the MCP server and returns to the sign-in screen. The current
 * database path is stored per account and restored when the application is entered.
 */
using CorUI;
using CorUI.Services.Window;
using Microsoft.Extensions.DependencyInjection;
using Zalralix.Mcp;
using Zalralix.NativeCore.Services;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.InlineMonitor;
using Zalralix.Services.Legal;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
///     Decides which window the application shows and what happens when the account signs in or out.
/// </summary>
public sealed class SessionCoordinator : ISessionCoordinator
{
    private readonly IDbProvider _database;
    private readonly AccountDirectory _directory;
    private readonly IFirstStartService _firstStart;
    private readonly IUserAccountService _accounts;
    /// <summary>
    /// Guards _signedIn and the swapping of both completion sources, so a waiter always takes the
    /// source that is current.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private readonly IServiceProvider _services;
    private readonly ITermsAcceptance _terms;
    private bool _elementsHubStarted;
    private bool _signedIn;
    /// <summary>
    /// Completed while signed in and replaced by an uncompleted source on sign-out, so later
    /// waiters block until the next sign-in. RunContinuationsAsynchronously keeps awaiting code
    /// from running inline inside the lock when TrySetResult is called.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource _signedIn_ =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed once Home, a measurement or the last database has been opened. It is replaced when
    /// setup reruns or the account signs out.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource _applicationOpen =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    public SessionCoordinator(IServiceProvider services, IUserAccountService accounts,
        IFirstStartService firstStart, ITermsAcceptance terms, AccountDirectory directory, IDbProvider database)
    {
        _services = services;
        _accounts = accounts;
        _firstStart = firstStart;
        _terms = terms;
        _directory = directory;
        _database = database;
        // The initial state comes from the account service, so waiters do not block when the
        // coordinator is built after a sign-in has already happened.
        _signedIn = accounts.IsSignedIn;
        if (_signedIn)
        {
            _signedIn_.TrySetResult();
        }

        accounts.StateChanged += OnAccountsChanged;
        // Each database change is stored as the current account's last database.
        database.DatabaseChanged += (_, _) => RememberDatabase();
    }

    public bool IsAvailable => true;

    /// <inheritdoc />
    public Task WaitUntilSignedIn(CancellationToken cancellationToken = default)
    {
        System.Threading.Tasks.Task task;
        lock (_lock)
        {
            task = _signedIn_.Task;
        }

        // Cancelling ends only this caller's wait, and the shared source is left untouched.
        return task.WaitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task WaitUntilApplicationOpen(CancellationToken cancellationToken = default)
    {
        System.Threading.Tasks.Task task;
        lock (_lock)
        {
            task = _applicationOpen.Task;
        }

        return task.WaitAsync(cancellationToken);
    }

    private void MarkApplicationOpen(bool open)
    {
        lock (_lock)
        {
            if (open)
            {
                _applicationOpen.TrySetResult();
            }
            else if (_applicationOpen.Task.IsCompleted)
            {
                _applicationOpen = new System.Threading.Tasks.TaskCompletionSource(
                    System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    public CorWindow CreateStartWindow()
    {
        // The gate order matters. For example, with setup done but terms not accepted, TermsWindow
        // is shown even if an account is signed in.
        if (!_firstStart.IsCompleted)
        {
            return new FirstStartWizard();
        }

        if (!_terms.IsAccepted)
        {
            return new TermsWindow();
        }

        if (!_accounts.IsSignedIn)
        {
            return new SignInScreen();
        }

        // Only the Home path counts as the application being open.
        MarkApplicationOpen(true);
        return new Home();
    }

    public Task ContinueToApplication()
    {
        if (!_accounts.IsSignedIn)
        {
            return ShowSignInScreen();
        }

        return EnterApplication();
    }

    public void StartExternalAccessWhenSignedIn()
    {
        // Runs in the background. When signed out it waits until the next sign-in before starting
        // access.
        Task.Run(async () =>
        {
            await WaitUntilSignedIn();
            await StartExternalAccess();
        });
    }

    public Task EnterApplication(string? bundleId = null, string? bundleName = null)
    {
        return Task.Run(async () =>
        {
            try
            {
                await _database.WaitForInitialization();

                // Unless a measurement is to be opened, return to the database this account used last
                var last = _accounts.CurrentUser is { } account ? _directory.Get(account.Subject)?.LastDatabase : null;
                // Example: the account last used an existing folder that differs from the open
                // vault, and no bundle was given. The database is switched, the application is
                // marked open, and the method returns without closing windows or opening Home
                // here.
                if (bundleId == null &&
                    last is { } path &&
                    Directory.Exists(path) &&
                    !DatabaseSettingsStore.PathsEqual(path, _database.VaultPath))
                {
                    RLog.Info("Switching to the database the account used last");
                    await _services.GetRequiredService<IDatabaseSwitchService>()
                        .SwitchToDatabase(path);
                    MarkApplicationOpen(true);
                    return;
                }

                // The open vault is recorded before the windows are replaced, so the account's
                // last database matches what is shown.
                RememberDatabase();
                await _services.GetRequiredService<IWindowService>().CloseAllWindows();

                if (bundleId != null)
                {
                    await _services.GetRequiredService<IMeasurementService>().OpenMeasurement(bundleId,
                        bundleName);
                }
                else
                {
                    await CorWindow.Open<Home>();
                }
                MarkApplicationOpen(true);
            }
            catch (Exception ex)
            {
                // The failure is logged and Home is still opened as a fallback.
                RLog.Error(ex, "Opening the application after signing in failed");
                await CorWindow.Open<Home>();
            }
        });
    }

    public Task SwitchUser()
    {
        _accounts.Lock();
        return Task.CompletedTask;
    }

    public Task SignOut() => _accounts.SignOutAsync();

    /// <summary>
    /// Closes all windows and shows the first start wizard again.
    /// </summary>
    public Task RunSetupAgain()
    {
        // Marked closed before the windows close, so callers of WaitUntilApplicationOpen block
        // until the application is entered again.
        MarkApplicationOpen(false);
        return Task.Run(async () =>
        {
            await _services.GetRequiredService<IWindowService>().CloseAllWindows();
            await CorWindow.Open<FirstStartWizard>();
        });
    }

    private void OnAccountsChanged()
    {
        bool signedIn;
        lock (_lock)
        {
            signedIn = _accounts.IsSignedIn;
            // Repeated notifications with the same state return early, so access is not started or
            // stopped twice.
            if (signedIn == _signedIn)
            {
                return;
            }

            _signedIn = signedIn;
            if (signedIn)
            {
                _signedIn_.TrySetResult();
            }
            else
            {
                _signedIn_ = new System.Threading.Tasks.TaskCompletionSource(
                    System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        // Signing in starts access from outside, signing out stops it again
        if (signedIn)
        {
            // These side effects run outside the lock and are not awaited.
            _ = StartExternalAccess();
        }
        else
        {
            _ = StopExternalAccess();
            MarkApplicationOpen(false);

            // The sign-in screen appears only once setup and terms are done; otherwise the current
            // windows stay as they are.
            if (_firstStart.IsCompleted && _terms.IsAccepted)
            {
                _ = ShowSignInScreen();
            }
        }
    }

    private Task ShowSignInScreen() => Task.Run(async () =>
    {
        try
        {
            await _services.GetRequiredService<IWindowService>().CloseAllWindows();
            await CorWindow.Open<SignInScreen>();
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Opening the sign-in screen failed");
        }
    });

    private async Task StartExternalAccess()
    {
        try
        {
            var mcp = _services.GetService<McpServerController>();
            if (mcp != null)
            {
                await mcp.StartAsync(CancellationToken.None);
            }

            // The hub and recorder are set up once per coordinator, while the MCP server is
            // started on every sign-in. The flag also keeps the DatabaseChanged handler below from
            // being added more than once.
            if (!_elementsHubStarted)
            {
                _elementsHubStarted = true;

                // The recorder resumes once the database is ready and again whenever it changes
                _ = _services.GetRequiredService<IElementsHubService>();
                var recorder = _services.GetRequiredService<InlineRunRecorder>();
                await _database.WaitForInitialization();
                recorder.Resume(CancellationToken.None);
                _database.DatabaseChanged += (_, _) => recorder.Resume(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Starting access from outside after signing in failed");
        }
    }

    private async Task StopExternalAccess()
    {
        try
        {
            var mcp = _services.GetService<McpServerController>();
            if (mcp != null)
            {
                await mcp.StopAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Stopping access from outside after signing out failed");
        }
    }

    private void RememberDatabase()
    {
        // Nothing is stored when no account is signed in or no vault path is set.
        if (_accounts.CurrentUser is { } account && !string.IsNullOrEmpty(_database.VaultPath))
        {
            _directory.SetLastDatabase(account.Subject, _database.VaultPath);
        }
    }
}
