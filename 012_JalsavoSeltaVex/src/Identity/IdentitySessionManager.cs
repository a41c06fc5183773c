using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>Owns the end-user identity session: sign-in, silent refresh, and sign-out.</summary>
/// <remarks>
/// <para>
/// Sign-in follows the native-app OIDC profile (discovery → authorization code + PKCE over a
/// loopback redirect → token exchange → ID token validation). The refresh token is the desktop's
/// long-lived credential and is kept in <see cref="IIdentityTokenStore"/>; access and ID tokens
/// live in memory only, so a stolen profile file carries nothing the identity service will
/// honour once the refresh token has been revoked.
/// </para>
/// <para>
/// This class is headless core code: every UI concern (opening the browser, rendering the
/// confirmation pages, showing the result) is delegated, so the same flow runs from a WinForms
/// front end or a console harness.
/// </para>
/// </remarks>
public sealed class IdentitySessionManager : IDisposable
{
    private readonly OidcClientOptions _options;
    private readonly IIdentityTokenStore _tokenStore;
    private readonly IBrowserLauncher _browser;
    private readonly HttpClient _httpClient;
    private readonly OidcDiscoveryClient _discovery;
    private readonly OidcTokenClient _tokenClient;
    private readonly IdTokenValidator _idTokenValidator;

    /// <summary>
    /// One semaphore serialises every change to the token fields, so concurrent callers never run
    /// two refreshes with the same rotating refresh token.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;
    private string? _refreshToken;
    private string? _idToken;

    public IdentitySessionManager(
        OidcClientOptions options,
        IIdentityTokenStore tokenStore,
        IBrowserLauncher? browser = null,
        HttpClient? httpClient = null)
    {
        _options = options;
        _tokenStore = tokenStore;
        _browser = browser ?? new SystemBrowserLauncher();
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _discovery = new OidcDiscoveryClient(_httpClient, options);
        _tokenClient = new OidcTokenClient(_httpClient, options, _discovery);
        _idTokenValidator = new IdTokenValidator(_httpClient, options, _discovery);
    }

    /// <summary>Configuration the session was created with.</summary>
    public OidcClientOptions Options => _options;

    /// <summary>The signed-in user, or <see langword="null"/> when signed out.</summary>
    public UserProfile? CurrentUser { get; private set; }

    /// <summary>Whether an end-user session is active.</summary>
    public bool IsSignedIn => CurrentUser is not null;

    /// <summary>Raised after <see cref="CurrentUser"/> changes (sign-in, renewal failure, sign-out).</summary>
    public event Action? StateChanged;

    /// <summary>Restores a session from the stored refresh token, if one exists.</summary>
    /// <returns>Whether a session was restored.</returns>
    /// <remarks>
    /// A rejected refresh token (revoked/expired) is treated as "no session" and the store is
    /// cleared; any other failure leaves the store untouched and the session signed out for
    /// this run only.
    /// </remarks>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        // The store is read before taking the lock; an empty token counts as no session and raises
        // no StateChanged.
        string? storedToken = await _tokenStore.LoadRefreshTokenAsync();
        if (string.IsNullOrEmpty(storedToken))
        {
            return false;
        }

        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            _refreshToken = storedToken;
            await RefreshLockedAsync(cancellationToken);
            RLog.Info("Identity session restored for {user}", CurrentUser!.DisplayName);
            return true;
        }
        catch (OidcException ex) when (ex.IsInvalidGrant)
        {
            RLog.Info("Stored identity session could not be restored ({error})", ex.Error);
            // Only a rejection from the provider clears the store; network or other errors keep
            // the token so a later run can retry.
            await ClearLocalSessionLockedAsync();
            return false;
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Identity session restore failed, keeping stored token");
            return false;
        }
        finally
        {
            _sessionLock.Release();
            // StateChanged fires after the lock is released, so handlers may call back into this
            // class without deadlocking.
            OnStateChanged();
        }
    }

    /// <summary>Performs an interactive sign-in (opens the browser and waits for the redirect).</summary>
    /// <returns>The signed-in user's profile.</returns>
    public Task<UserProfile> SignInAsync(CancellationToken cancellationToken = default) =>
        SignInAsync(new SignInRequest(), cancellationToken);

    /// <summary>Opens the provider's registration page and signs the new account in.</summary>
    public Task<UserProfile> RegisterAsync(CancellationToken cancellationToken = default) =>
        SignInAsync(new SignInRequest { CreateAccount = true }, cancellationToken);

    /// <summary>
    /// Interactive sign-in with a pre-filled login (<c>login_hint</c>), or registration of a new
    /// account first (<c>prompt=create</c>).
    /// </summary>
    public async Task<UserProfile> SignInAsync(SignInRequest request, CancellationToken cancellationToken = default)
    {
        // Discovery, binding the loopback port and waiting for the browser all happen outside the
        // lock, so token reads are not blocked during a long interactive sign-in.
        OidcProviderMetadata metadata = await _discovery.GetAsync(cancellationToken);

        using LoopbackListener listener = LoopbackListener.Bind(_options.CallbackPorts);
        // The redirect has to use the port that was actually bound, which is why it is built only
        // after Bind.
        string redirectUri = $"http://127.0.0.1:{listener.Port}{_options.CallbackPath}";

        (string verifier, string challenge) = Pkce.Create();
        // State ties the redirect to this request and nonce ties the ID token to it; both are
        // checked again before any tokens are accepted.
        string state = Pkce.RandomUrlSafeString();
        string nonce = Pkce.RandomUrlSafeString();

        string authorizeUrl = metadata.AuthorizationEndpoint + "?" + string.Join("&",
            "response_type=code",
            "client_id=" + Uri.EscapeDataString(_options.ClientId),
            "redirect_uri=" + Uri.EscapeDataString(redirectUri),
            "realm=" + Uri.EscapeDataString(_options.Realm),
            "scope=" + Uri.EscapeDataString(_options.Scopes),
            "state=" + state,
            "nonce=" + nonce,
            "code_challenge=" + challenge,
            "code_challenge_method=S256");
        if (!string.IsNullOrEmpty(request.LoginHint))
        {
            authorizeUrl += "&login_hint=" + Uri.EscapeDataString(request.LoginHint);
        }
        if (request.CreateAccount)
        {
            authorizeUrl += "&prompt=create";
        }

        _browser.OpenUrl(authorizeUrl);
        Dictionary<string, string> callback = await listener.WaitForCallbackAsync(
            _options.CallbackPath,
            parameters => parameters.ContainsKey("code") ? _options.SignInCompletedHtml : _options.SignInFailedHtml,
            _options.BrowserResponseTimeout,
            cancellationToken);

        // An error from the provider is reported before the code/state check, so its own error
        // code reaches the caller.
        if (callback.TryGetValue("error", out string? callbackError))
        {
            throw new OidcException(callbackError, callback.GetValueOrDefault("error_description"));
        }
        if (!callback.TryGetValue("code", out string? code) ||
            callback.GetValueOrDefault("state") != state)
        {
            throw new OidcException("invalid_callback", "The browser redirect carried no valid code/state pair.");
        }

        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            // The code is redeemed with the same redirect URI and PKCE verifier that went out in
            // the authorize request.
            TokenResponse tokens = await _tokenClient.RedeemAuthorizationCodeAsync(code, redirectUri, verifier, cancellationToken);
            await ApplyTokensLockedAsync(tokens, expectedNonce: nonce, cancellationToken);
            RLog.Info("Identity sign-in completed for {user}", CurrentUser!.DisplayName);
            return CurrentUser;
        }
        finally
        {
            _sessionLock.Release();
            OnStateChanged();
        }
    }

    /// <summary>A valid access token for API calls, refreshing it first when needed.</summary>
    /// <returns>The bearer token, or <see langword="null"/> when there is no usable session.</returns>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken);
        UserProfile? userBefore = CurrentUser;
        try
        {
            // The token is renewed one minute before it expires: with expires_in 300 it is reused
            // for about 240 seconds and refreshed after that.
            if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpiresAt - TimeSpan.FromMinutes(1))
            {
                return _accessToken;
            }
            if (_refreshToken is null)
            {
                return null;
            }
            await RefreshLockedAsync(cancellationToken);
            return _accessToken;
        }
        catch (OidcException ex) when (ex.IsInvalidGrant)
        {
            RLog.Info("Access token renewal failed ({error}); signing out locally", ex.Error);
            await ClearLocalSessionLockedAsync();
            return null;
        }
        catch (Exception ex)
        {
            // A transient failure keeps the refresh token, so a later call can try the renewal
            // again.
            RLog.Warning(ex, "Access token renewal failed");
            return null;
        }
        finally
        {
            _sessionLock.Release();
            if (!ReferenceEquals(userBefore, CurrentUser))
            {
                OnStateChanged();
            }
        }
    }

    /// <summary>Signs out: revokes the refresh token, clears the store and ends the provider session.</summary>
    /// <param name="endProviderSession">
    /// Ends the shared SSO session at the provider too (opens its end-session endpoint once) so
    /// a subsequent sign-in is a true fresh login rather than silent re-entry.
    /// </param>
    public async Task SignOutAsync(bool endProviderSession = true, CancellationToken cancellationToken = default)
    {
        string? refreshToken;
        string? idToken;
        await _sessionLock.WaitAsync(cancellationToken);
        try
        {
            refreshToken = _refreshToken;
            idToken = _idToken;
            // Local state is cleared before revocation and provider logout, so the session is over
            // even if those network steps fail or get cancelled.
            await ClearLocalSessionLockedAsync();
        }
        finally
        {
            _sessionLock.Release();
            OnStateChanged();
        }

        // Revocation and provider logout run outside the lock, using copies taken before the
        // fields were cleared.
        if (refreshToken is not null)
        {
            try
            {
                await _tokenClient.RevokeAsync(refreshToken, "refresh_token", cancellationToken);
            }
            catch (Exception ex)
            {
                // Revocation is belt-and-braces; the local tokens are already gone.
                RLog.Warning(ex, "Refresh token revocation failed");
            }
        }

        if (endProviderSession && idToken is not null)
        {
            await EndProviderSessionAsync(idToken, cancellationToken);
        }

        RLog.Info("Identity sign-out completed");
    }

    /// <summary>Opens the self-service account portal (MFA enrolment, devices).</summary>
    public void OpenAccountPortal()
    {
        _browser.OpenUrl(_options.AccountPortalUrl);
    }

    /// <summary>Opens the self-service registration / password-reset page.</summary>
    public void OpenRegistration()
    {
        _browser.OpenUrl(_options.RegistrationUrl);
    }

    private async Task EndProviderSessionAsync(string idToken, CancellationToken cancellationToken)
    {
        try
        {
            OidcProviderMetadata metadata = await _discovery.GetAsync(cancellationToken);
            if (metadata.EndSessionEndpoint is null)
            {
                return;
            }
            using LoopbackListener listener = LoopbackListener.Bind(_options.CallbackPorts);
            string redirectUri = $"http://127.0.0.1:{listener.Port}{_options.SignoutCallbackPath}";
            string logoutUrl = metadata.EndSessionEndpoint + "?" + string.Join("&",
                "id_token_hint=" + Uri.EscapeDataString(idToken),
                "post_logout_redirect_uri=" + Uri.EscapeDataString(redirectUri));
            _browser.OpenUrl(logoutUrl);
            // Best effort: the user is signed out locally regardless; a timeout here just means
            // the SSO cookie lives on until its own expiry.
            await listener.WaitForCallbackAsync(
                _options.SignoutCallbackPath,
                _ => _options.SignedOutHtml,
                TimeSpan.FromSeconds(60),
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RLog.Warning(ex, "RP-initiated provider logout did not complete");
        }
    }

    private async Task RefreshLockedAsync(CancellationToken cancellationToken)
    {
        // Callers hold the lock and have already checked that a refresh token exists.
        TokenResponse tokens = await _tokenClient.RefreshAsync(_refreshToken!, cancellationToken);
        await ApplyTokensLockedAsync(tokens, expectedNonce: null, cancellationToken);
    }

    private async Task ApplyTokensLockedAsync(TokenResponse tokens, string? expectedNonce, CancellationToken cancellationToken)
    {
        // A refresh response without an ID token is rejected too, so the profile is always rebuilt
        // from a validated token.
        if (tokens.IdToken is null)
        {
            throw new OidcException("invalid_response", "Token response carried no ID token — is the openid scope registered on the client?");
        }
        IReadOnlyList<System.Security.Claims.Claim> claims =
            await _idTokenValidator.ValidateAsync(tokens.IdToken, expectedNonce, cancellationToken);

        // Tokens are stored only after the ID token has validated; on failure the previous values
        // stay.
        _accessToken = tokens.AccessToken;
        // Expiry is counted from when the response arrives, not from when the token was issued.
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn);
        _idToken = tokens.IdToken;
        CurrentUser = UserProfile.FromClaims(claims);

        // Rotation: each refresh yields a new refresh token; keep the newest one.
        if (tokens.RefreshToken is not null)
        {
            _refreshToken = tokens.RefreshToken;
            await _tokenStore.SaveRefreshTokenAsync(tokens.RefreshToken);
        }
    }

    private async Task ClearLocalSessionLockedAsync()
    {
        _accessToken = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        _refreshToken = null;
        _idToken = null;
        CurrentUser = null;
        // Failing to clear the store is only logged; the in-memory session is gone either way.
        try
        {
            await _tokenStore.ClearAsync();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Identity token store could not be cleared");
        }
    }

    private void OnStateChanged() => StateChanged?.Invoke();

    public void Dispose()
    {
        _sessionLock.Dispose();
        _httpClient.Dispose();
    }
}
