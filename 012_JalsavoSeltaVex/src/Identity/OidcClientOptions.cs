namespace Jalsavo.SeltaVex.Identity;

/// <summary>Settings of the OIDC sign-in client (authorization code flow with PKCE, loopback redirect).</summary>
public sealed class OidcClientOptions
{
    private string? _accountPortalUrl;
    private string? _registrationUrl;

    /// <summary>The issuer base URL; discovery is read from <c>{Authority}/.well-known/openid-configuration</c>.</summary>
    public required string Authority { get; init; }

    /// <summary>The realm the signed-in user must belong to (the ID token's <c>realm</c> claim).</summary>
    public required string Realm { get; init; }

    public required string ClientId { get; init; }

    public string Scopes { get; init; } = "openid profile email offline_access";

    /// <summary>Loopback ports tried in turn for the browser redirect; empty takes any free port.</summary>
    public int[] CallbackPorts { get; init; } = [];

    public string CallbackPath { get; init; } = "/callback";

    public string SignoutCallbackPath { get; init; } = "/signed-out";

    public TimeSpan BrowserResponseTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public string SignInCompletedHtml { get; init; } = Page("Sign-in completed. You can close this window.");

    public string SignInFailedHtml { get; init; } = Page("Sign-in failed. You can close this window and try again.");

    public string SignedOutHtml { get; init; } = Page("You are signed out. You can close this window.");

    public string AccountPortalUrl
    {
        get => _accountPortalUrl ?? Authority.TrimEnd('/') + "/account";
        init => _accountPortalUrl = value;
    }

    public string RegistrationUrl
    {
        get => _registrationUrl ?? Authority.TrimEnd('/') + "/register";
        init => _registrationUrl = value;
    }

    private static string Page(string text) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + text + "</title></head><body><p>" + text + "</p></body></html>";
}
