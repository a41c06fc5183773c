/*
 * Keeps track of who is signed in when several people share one Windows login, combining
 * remembered accounts from AccountDirectory with per-subject refresh tokens in the keychain. The
 * constructor reads the active account, and a background Initialize migrates the old
 * single-account token and then resumes that account's session. Browser sign-in and registration
 * run on a temporary session that is installed only after it succeeds. Lock and Unlock switch
 * between remembered accounts, and a PIN is checked when one is set. _gate serializes session
 * swaps in the async paths, and StateChanged is raised after the gate is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorUI.Services.Keychain;
using Zalralix.Services;
using Jalsavo.SeltaVex.Identity;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// Signed-in person for Zalralix, including several people sharing one windows login: remembered
/// accounts and five-wrong-PINs lockout in AccountDirectory, sessions in credential store entries keyed by subject.
/// </summary>
public sealed class UserAccountService : IUserAccountService, IDisposable
{
    /// <summary>
    /// Passed to CheckPin: once an entry has five failed attempts, further tries return LockedOut
    /// without hashing, and Unlock turns that into SignInRequired. Only a correct PIN, SetPin or
    /// RemovePin resets the count.
    /// </summary>
    private const int MaximumFailedPinAttempts = 5;

    /// <summary>
    /// Used as both the first delay and the period of the timer.
    /// </summary>
    private static readonly TimeSpan OfflineRetryInterval = TimeSpan.FromMinutes(2);

    private readonly IKeychainService _keychain;
    private readonly AccountDirectory _directory;
    private readonly OidcClientOptions _options;
    /// <summary>
    /// Taken by BrowserFlow, SignOutAsync, Unlock and Initialize around changes to _session and
    /// _signedInSubject. Lock and Forget do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _offlineRetry;

    /// <summary>
    /// May be null while _signedInSubject is set, for example after an offline start with no token.
    /// IsOffline then reports true.
    /// </summary>
    private IdentitySessionManager? _session;
    private IdentitySessionManager? _browserHelper;
    private string? _signedInSubject;
    /// <summary>
    /// The SessionState snapshot taken the last time StateChanged was raised, compared later to
    /// skip repeated events.
    /// </summary>
    private string? _lastSessionState;

    public UserAccountService(IKeychainService keychainService, AccountDirectory directory)
    {
        _keychain = keychainService;
        _directory = directory;

        var settings = IdentitySettingsStore.Load();

        _options = new OidcClientOptions
        {
            Authority = settings.EffectiveAuthority,
            Realm = settings.EffectiveRealm,
            ClientId = settings.EffectiveClientId,
        };

        var active = _directory.ActiveSubject;

        // An account that needs sign-in or has a PIN is left locked at start, so the chooser or
        // PIN screen appears instead of reopening it directly.
        if (active != null)
        {
            var entry = _directory.Get(active);

            if (entry is { NeedsSignIn: false, HasPin: false })
            {
                _signedInSubject = active;
            }
        }

        _offlineRetry = new Timer(_ => RetryOfflineSession(), null, OfflineRetryInterval, OfflineRetryInterval);

        // Until Initialize finishes, IsSignedIn can be true while _session is still null, so
        // IsOffline reads true in that window.
        _ = Task.Run(Initialize);
    }

    public event Action? StateChanged;

    public bool IsAvailable => true;

    public bool IsSignedIn => _signedInSubject != null;
    public bool IsOffline => IsSignedIn && _session?.IsSignedIn != true;

    public UserProfile? CurrentUser
    {
        get
        {
            var subject = _signedInSubject;

            if (subject is null)
            {
                return null;
            }

            var session = _session?.CurrentUser;

            // Uses the live session's profile only when it belongs to the same subject. Otherwise
            // it falls back to the stored profile, and it returns null if the directory no longer
            // has that subject.
            return session is not null && session.Subject == subject
                ? session
                : _directory.Get(subject)?.ToProfile();
        }
    }

    /// <summary>
    /// Every read reloads the accounts file and builds a new list.
    /// </summary>
    public IReadOnlyList<RememberedAccount> RememberedAccounts =>
        _directory.Accounts.Select(account =>
        {
            var profile = account.ToProfile();

            return new RememberedAccount(account.Subject, profile.DisplayName, profile.Email, profile.Initials,
                account.HasPin, account.NeedsSignIn, account.LastUsedUtc);
        }).ToList();

    public Task SignInAsync(CancellationToken cancellationToken = default) => SignInAsync(null, cancellationToken);

    public Task SignInAsync(string? loginHint, CancellationToken cancellationToken = default) =>
        BrowserFlow(async session => await session.SignInAsync(new SignInRequest { LoginHint = loginHint }, cancellationToken),
            cancellationToken);

    public Task<bool> Register(CancellationToken cancellationToken = default) =>
        BrowserFlow(session => session.RegisterAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Runs the browser step on a new manager whose store uses the pending key, so a cancelled or
    /// failed flow leaves the current session untouched. A null profile returns false. On success
    /// the store, the directory and the session are switched over under the gate.
    /// </summary>
    private async Task<bool> BrowserFlow(Func<IdentitySessionManager, Task<UserProfile?>> run, CancellationToken cancellationToken)
    {
        var store = new AccountTokenStore(_keychain, "Identity-RefreshToken-pending");
        var session = new IdentitySessionManager(_options, store);

        UserProfile? profile;

        try
        {
            // On an exception the temporary manager is disposed before the exception is rethrown.
            profile = await run(session);
        }
        catch
        {
            session.Dispose();
            throw;
        }

        if (profile is null)
        {
            session.Dispose();
            return false;
        }

        AppActivation.Request();

        // The gate is awaited only after the browser step returns, so a long interactive sign-in
        // does not block other callers.
        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Rebinds the store to KeyFor(subject), the key that ResumeLocked, SignOutAsync and
            // Forget later open.
            await store.Rebind(AccountTokenStore.KeyFor(profile.Subject));

            _directory.Remember(profile);
            _directory.SetActive(profile.Subject);
            // Disposes the previous session and subscribes to the new session's StateChanged.
            ReplaceSession(session);
            _signedInSubject = profile.Subject;

            RLog.Info("Signed in as {User}", profile.DisplayName);
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate, so handlers that call back into this service do not wait on it.
        OnStateChanged();

        return true;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var subject = _signedInSubject;

        if (subject is null)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Detached before the provider sign-out so OnSessionStateChanged no longer reacts to
            // this session.
            var session = DetachSession();
            _signedInSubject = null;

            try
            {
                if (session is not null)
                {
                    // A provider failure is only logged; the local token and the directory entry
                    // are still removed below.
                    await session.SignOutAsync(endProviderSession: true, cancellationToken: cancellationToken);
                }
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Signing out at the identity provider failed");
            }
            finally
            {
                session?.Dispose();
            }

            // Unlike Lock, sign-out clears the token and removes the entry, so the account leaves
            // the chooser.
            await new AccountTokenStore(_keychain, AccountTokenStore.KeyFor(subject)).ClearAsync();
            _directory.Remove(subject);

            RLog.Info("Signed out, account removed from this machine");
        }
        finally
        {
            _gate.Release();
        }

        OnStateChanged();
    }

    /// <summary>
    /// Keeps the token and the directory entry, and clears the active subject so the next start
    /// shows the chooser.
    /// </summary>
    public void Lock()
    {
        if (_signedInSubject is null)
        {
            return;
        }

        _signedInSubject = null;
        DetachSession()?.Dispose();
        _directory.SetActive(null);

        RLog.Info("Locked for switching users");
        OnStateChanged();
    }

    /// <summary>
    /// Checks run in order: unknown or needs-sign-in, then the PIN outside the gate, then the
    /// session resume. A missing pin is checked as an empty string. A wrong PIN raises StateChanged
    /// so the screen can refresh.
    /// </summary>
    public async Task<UnlockResult> Unlock(string subject, string? pin = null, CancellationToken cancellationToken = default)
    {
        var account = _directory.Get(subject);

        if (account is null || account.NeedsSignIn)
        {
            return UnlockResult.SignInRequired;
        }

        if (account.HasPin)
        {
            switch (_directory.CheckPin(subject, pin ?? "", MaximumFailedPinAttempts))
            {
                case AccountDirectory.PinCheck.Wrong:
                    OnStateChanged();
                    return UnlockResult.WrongPin;

                case AccountDirectory.PinCheck.LockedOut:
                    RLog.Warning("Too many wrong PINs for a remembered account, a browser sign-in is required");
                    OnStateChanged();
                    return UnlockResult.SignInRequired;
            }
        }

        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Returns true for an unreachable provider too, so an account can be unlocked offline.
            if (!await ResumeLocked(subject, cancellationToken))
            {
                return UnlockResult.SignInRequired;
            }

            _directory.SetActive(subject);
            _signedInSubject = subject;

            // IsOffline is evaluated after _signedInSubject is set, so it reflects the account
            // just unlocked.
            RLog.Info("Switched to a remembered account{Offline}", IsOffline ? " (offline)" : "");
        }
        finally
        {
            _gate.Release();
        }

        OnStateChanged();

        return UnlockResult.Unlocked;
    }

    public bool HasPin(string subject) => _directory.Get(subject)?.HasPin == true;

    public void SetPin(string subject, string pin)
    {
        // The directory throws InvalidOperationException for a subject that is not remembered.
        _directory.SetPin(subject, pin);
        OnStateChanged();
    }

    public void RemovePin(string subject)
    {
        _directory.RemovePin(subject);
        RLog.Info("PIN removed from a remembered account");
        OnStateChanged();
    }

    /// <summary>
    /// Needs no PIN. If the account is the current one it is locked first, so the session is
    /// disposed before the token is cleared.
    /// </summary>
    public void Forget(string subject)
    {
        if (_signedInSubject == subject)
        {
            Lock();
        }

        // ClearAsync is not awaited, so the directory entry is removed without waiting for the
        // keychain.
        _ = new AccountTokenStore(_keychain, AccountTokenStore.KeyFor(subject)).ClearAsync();
        _directory.Remove(subject);
        OnStateChanged();
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;

        // Null when no session is installed, including an offline start that has no session.
        return session is null ? null : await session.GetAccessTokenAsync(cancellationToken);
    }

    public void OpenAccountPortal() => BrowserHelper.OpenAccountPortal();

    public void OpenRegistration() => BrowserHelper.OpenRegistration();

    /// <summary>The active identity session, else a browser manager used for opening the provider's own account pages.</summary>
    private IdentitySessionManager BrowserHelper => _session
        ?? _browserHelper
        ?? (_browserHelper = new IdentitySessionManager(_options, new AccountTokenStore(_keychain, "Identity-RefreshToken-pending")));

    /// <summary>
    /// Migration runs first so a legacy account can become _signedInSubject before the resume step.
    /// Any exception is logged, and StateChanged is then not raised.
    /// </summary>
    private async Task Initialize()
    {
        try
        {
            await MigrateLegacySession();

            // At application start the person who was active last time comes straight back.
            await _gate.WaitAsync();

            try
            {
                var subject = _signedInSubject;

                // If the resume fails the subject is cleared, so the app starts locked.
                if (subject is not null && !await ResumeLocked(subject, CancellationToken.None))
                {
                    _signedInSubject = null;
                }
            }
            finally
            {
                _gate.Release();
            }

            OnStateChanged();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Identity session restore failed");
        }
    }

    /// <summary>Picks up the remembered session of the account. Without a refresh token (or when the provider rejects it) it needs a full sign-in instead, and the account is marked as such.</summary>
    private async Task<bool> ResumeLocked(string subject, CancellationToken cancellationToken)
    {
        var store = new AccountTokenStore(_keychain, AccountTokenStore.KeyFor(subject));

        // With no stored token the account is marked for sign-in and any installed session is
        // disposed.
        if (await store.LoadRefreshTokenAsync() is null)
        {
            _directory.MarkNeedsSignIn(subject);
            ReplaceSession(null);

            return false;
        }

        var session = new IdentitySessionManager(_options, store);

        var restored = await session.TryRestoreAsync(cancellationToken);

        // A failed restore that still leaves a token in the store is treated as an unreachable
        // provider and continues. Only a failed restore that leaves no token counts as rejected.
        if (!restored && await store.LoadRefreshTokenAsync() is null)
        {
            RLog.Info("The session of a remembered account was rejected by the identity provider");
            session.Dispose();
            _directory.MarkNeedsSignIn(subject);
            ReplaceSession(null);

            return false;
        }

        // In the offline case the session is installed anyway, so the timer and
        // GetAccessTokenAsync can try to renew it later.
        ReplaceSession(session);

        if (restored && session.CurrentUser is { } user)
        {
            // Remember refreshes the profile and LastUsedUtc and clears NeedsSignIn.
            _directory.Remember(user);
        }
        else
        {
            // The identity provider could not be reached, the remembered profile stays so the unlocked app still shows who it is.
            RLog.Info("Identity provider unreachable, continuing offline with the remembered profile");
        }

        return true;
    }

    /// <summary>Earlier versions kept the one and only session under the fixed key "Identity-RefreshToken". On first start claim that account and rebind its refresh token to the per person key so it survives all later account switches.</summary>
    private async Task MigrateLegacySession()
    {
        var legacy = new AccountTokenStore(_keychain, "Identity-RefreshToken");

        if (await legacy.LoadRefreshTokenAsync() is null)
        {
            return;
        }

        using var session = new IdentitySessionManager(_options, legacy);

        // On a failed restore the token stays under the old key, and the next start tries again.
        if (!await session.TryRestoreAsync(CancellationToken.None) || session.CurrentUser is not { } user)
        {
            return;
        }

        await legacy.Rebind(AccountTokenStore.KeyFor(user.Subject));

        _directory.Remember(user);

        // The migrated account becomes active only when no other account is active.
        if (_directory.ActiveSubject is null)
        {
            _directory.SetActive(user.Subject);
            _signedInSubject = user.Subject;
        }

        RLog.Info("Took over the session of {User} from the single-account version", user.DisplayName);
    }

    private async Task RetryOfflineSession()
    {
        // Does nothing unless the account is signed in with a session that is not signed in.
        // Requesting an access token is the renewal attempt, and failures are logged at debug
        // level.
        if (!IsOffline || _session is not { } session)
        {
            return;
        }

        try
        {
            await session.GetAccessTokenAsync();
        }
        catch (Exception ex)
        {
            RLog.Debug(ex, "Offline session renewal failed");
        }
    }

    private IdentitySessionManager? DetachSession()
    {
        // Interlocked.Exchange hands the session to only one caller, so only that caller
        // unsubscribes and disposes it.
        var session = Interlocked.Exchange(ref _session, null);

        if (session != null)
        {
            session.StateChanged -= OnSessionStateChanged;
        }

        return session;
    }

    private void ReplaceSession(IdentitySessionManager? session)
    {
        // Without this guard, reinstalling the same instance would dispose the live session.
        if (ReferenceEquals(_session, session))
        {
            return;
        }

        var old = _session;

        if (old != null)
        {
            old.StateChanged -= OnSessionStateChanged;
            old.Dispose();
        }

        _session = session;

        if (session != null)
        {
            session.StateChanged += OnSessionStateChanged;
        }
    }

    private void OnSessionStateChanged()
    {
        // The work runs on the thread pool, so the event handler returns immediately.
        _ = Task.Run(async () =>
        {
            var subject = _signedInSubject;
            var session = _session;

            if (subject is null || session is null)
            {
                return;
            }

            // With a current user the profile is stored only when the visible state changed. With
            // no user and no stored token the account is marked for sign-in and locked.
            if (session.CurrentUser is { } user)
            {
                if (SessionState() != _lastSessionState)
                {
                    _directory.Remember(user);
                }
            }
            else if (await new AccountTokenStore(_keychain, AccountTokenStore.KeyFor(subject)).LoadRefreshTokenAsync() is null)
            {
                RLog.Info("The identity provider ended the session, a new sign-in is required");
                _directory.MarkNeedsSignIn(subject);
                _signedInSubject = null;
                ReplaceSession(null);
            }

            // StateChanged is raised only when the snapshot differs from the one last raised.
            if (SessionState() != _lastSessionState)
            {
                OnStateChanged();
            }
        });
    }

    private string SessionState() => $"{_signedInSubject}|{IsOffline}|{CurrentUser?.DisplayName}|{CurrentUser?.Email}";

    private void OnStateChanged()
    {
        // The snapshot is taken before the handlers run.
        _lastSessionState = SessionState();
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        // The timer is disposed first so no retry runs against a session being disposed.
        _offlineRetry.Dispose();
        ReplaceSession(null);
        _browserHelper?.Dispose();
    }
}
