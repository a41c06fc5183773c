namespace Zalralix.Helpers;

/// <summary>How an account is labelled in menus and on the sign-in screen.</summary>
public static class AccountLabels
{
    /// <summary>The e-mail address as a second line under the name; null when it would only repeat the name.</summary>
    public static string? SecondaryEmail(string? displayName, string? email) =>
        string.IsNullOrWhiteSpace(email) || string.Equals(displayName?.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : email;
}
