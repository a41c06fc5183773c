/*
 * Manages the user account. It handles sign-in and sign-out, locking, and PIN unlock per account
 * subject, remembers accounts, issues access tokens, and opens the account portal or registration.
 */
using Jalsavo.SeltaVex.Identity;

namespace Zalralix.Services;

public interface IUserAccountService
{
    bool IsAvailable { get; }
    bool IsSignedIn { get; }
    bool IsOffline { get; }
    UserProfile CurrentUser { get; }
    IReadOnlyList<RememberedAccount> RememberedAccounts { get; }
    event Action? StateChanged;
    Task SignInAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    void Lock();
    /// <summary>
    /// Returns one of three UnlockResult values; the pin argument is optional and defaults to null.
    /// </summary>
    Task<UnlockResult> Unlock(string subject, string? pin = null, CancellationToken cancellationToken = default);
    bool HasPin(string subject);
    void SetPin(string subject, string pin);
    void RemovePin(string subject);
    void Forget(string subject);
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    void OpenAccountPortal();
    void OpenRegistration();
}
