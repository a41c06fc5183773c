using Microsoft.Extensions.Localization;
using Jalsavo.SeltaVex.Identity;

namespace Zalralix.Components.Account;

/// <summary>
/// Localized text for the sign in failures of the pages and the view models.
/// </summary>
public static class SignInMessages
{
    /// <summary>
    /// A short text for a sign in failure. The internal detail is kept out of the text so no stack trace or
    /// code path is shown.
    /// </summary>
    public static string For(Exception exception, IStringLocalizer localizer)
    {
        // Only the listed OIDC error codes get their own text; any other code falls through to the
        // generic message below.
        if (exception is OidcException oidc)
        {
            switch (oidc.Error)
            {
                case "browser_timeout":
                case "access_denied":
                    // A timeout and a refusal both mean the browser step did not finish, so they
                    // share one message.
                    return localizer["The sign-in was not completed in the browser."];
                case "discovery_failed":
                case "jwks_failed":
                    return localizer["The Jalsavo sign-in service cannot be reached. Check the internet connection and try again."];
                case "loopback_unavailable":
                    return localizer["Zalralix could not open a local port for the answer of the browser. Close programs that might use it, or restart the computer, and try again."];
            }
        }
        else if (exception is System.Net.Http.HttpRequestException)
            return localizer["The Jalsavo sign-in service cannot be reached. Check the internet connection and try again."];
        // Fallback for every other failure; it does place the exception message into the text.
        return localizer["Sign-in failed: {0}", exception.Message];
    }
}
