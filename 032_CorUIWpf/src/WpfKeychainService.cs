/*
 * Stores, reads, deletes and checks for secrets in the Windows PasswordVault. Each credential is
 * saved under a resource name made of service and account joined by a colon, with the account as
 * the user name. For example, key "token" in an entry assembly named Demo becomes resource
 * "Demo:token" with user "token". The single-key methods use the entry assembly name as the
 * service and delegate to the two-part methods. Blank arguments throw, while vault failures of any
 * kind are caught and reported as false or null.
 */
using System.Reflection;

using CorUI.Services.Keychain;

using Windows.Security.Credentials;

namespace CorUI.Wpf;

//
// Summary:
//     Windows Credential Manager backends for CorUI.Services.Keychain.IKeychainService.
public class WpfKeychainService : IKeychainService
{
    /// <summary>
    /// Falls back to a fixed name when there is no entry assembly.
    /// </summary>
    private static readonly string DefaultService = Assembly.GetEntryAssembly()?.GetName().Name ?? "CorUI.Keychain";

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.Store(System.String,System.String).
    public Task<bool> Store(string key, string value)
    {
        // Validation runs before any Task exists, so a blank key or value throws to the caller
        // directly instead of faulting the returned task.
        ArgumentException.ThrowIfNullOrWhiteSpace(key, "key");
        ArgumentException.ThrowIfNullOrWhiteSpace(value, "value");
        return StoreCredential(DefaultService, key, value);
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.Retrieve(System.String).
    public Task<string?> Retrieve(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key, "key");
        return RetrievePassword(DefaultService, key);
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.Delete(System.String).
    public Task<bool> Delete(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key, "key");
        return DeleteCredential(DefaultService, key);
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.Contains(System.String).
    public Task<bool> Contains(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key, "key");
        return ContainsCredential(DefaultService, key);
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.StoreCredential(System.String,System.String,System.String).
    public Task<bool> StoreCredential(string service, string account, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service, "service");
        ArgumentException.ThrowIfNullOrWhiteSpace(account, "account");
        ArgumentException.ThrowIfNullOrWhiteSpace(password, "password");
        try
        {
            PasswordVault vault = new PasswordVault();
            string text = service + ":" + account;
            // Removing any existing entry first makes storing an overwrite. When no entry exists,
            // Retrieve throws and the empty catch lets the add go ahead.
            try
            {
                PasswordCredential passwordCredential = vault.Retrieve(text, account);
                vault.Remove(passwordCredential);
            }
            catch (Exception)
            {
            }

            PasswordCredential passwordCredential2 = new PasswordCredential(text, account, password);
            vault.Add(passwordCredential2);
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            // A failure while creating the vault or adding the credential is reported as false.
            return Task.FromResult(false);
        }
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.RetrievePassword(System.String,System.String).
    public Task<string?> RetrievePassword(string service, string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service, "service");
        ArgumentException.ThrowIfNullOrWhiteSpace(account, "account");
        try
        {
            PasswordVault passwordVault = new PasswordVault();
            string text = service + ":" + account;
            PasswordCredential passwordCredential = passwordVault.Retrieve(text, account);
            // Fills in the Password property before it is read.
            passwordCredential.RetrievePassword();
            return Task.FromResult((string?)passwordCredential.Password);
        }
        catch (Exception)
        {
            // A missing credential and every other vault error look the same to the caller: null.
            return Task.FromResult<string?>(null);
        }
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.DeleteCredential(System.String,System.String).
    public Task<bool> DeleteCredential(string service, string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service, "service");
        ArgumentException.ThrowIfNullOrWhiteSpace(account, "account");
        try
        {
            PasswordVault passwordVault = new PasswordVault();
            string text = service + ":" + account;
            PasswordCredential passwordCredential = passwordVault.Retrieve(text, account);
            passwordVault.Remove(passwordCredential);
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            // Deleting an absent credential fails inside Retrieve and so returns false.
            return Task.FromResult(false);
        }
    }

    //
    // Summary:
    //     Implements CorUI.Services.Keychain.IKeychainService.ContainsCredential(System.String,System.String).
    public async Task<bool> ContainsCredential(string service, string account)
    {
        // Any null from RetrievePassword counts as absent. Because this method is async, blank
        // arguments surface here as a faulted task rather than as a direct throw.
        return await RetrievePassword(service, account) != null;
    }
}
