/*
 * Keeps one refresh token in the keychain under a key that can change. Load, save and clear all
 * use the current key, and Rebind moves any stored token to a new key. KeyFor builds a per-subject
 * key by appending the subject to a fixed prefix.
 */
using CorUI.Services.Keychain;
using Jalsavo.SeltaVex.Identity;

namespace Zalralix.Host.Services;

public sealed class AccountTokenStore : IIdentityTokenStore
{
    private IKeychainService _keychain;
    public const string LegacyKey = "Identity-RefreshToken";
    public const string PendingKey = "Identity-RefreshToken-pending";
    private string _key;

    public AccountTokenStore(IKeychainService keychainService, string key)
    {
        _keychain = keychainService;
        _key = key;
    }

    public static string KeyFor(string subject)
    {
        return "Identity-RefreshToken-" + subject;
    }

    public Task<string> LoadRefreshTokenAsync()
    {
        return _keychain.Retrieve(_key);
    }

    public Task SaveRefreshTokenAsync(string refreshToken)
    {
        return _keychain.Store(_key, refreshToken);
    }

    public Task ClearAsync()
    {
        return _keychain.Delete(_key);
    }

    public async Task Rebind(string newKey)
    {
        if (newKey == _key)
        {
            return;
        }

        var token = await _keychain.Retrieve(_key);
        // With no token under the old key nothing is copied, but the key still switches below.
        if (token is not null)
        {
            // The token is stored under the new key before the old entry is deleted, so a failure
            // in between leaves a copy rather than none.
            await _keychain.Store(newKey, token);
            await _keychain.Delete(_key);
        }

        _key = newKey;
    }
}
