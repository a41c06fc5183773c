using CorUI.Services.Keychain;
using Jalsavo.SeltaVex.Identity;

namespace Zalralix.Host.Services;

/// <summary>
///     Keeps the refresh token of the identity provider in the system keychain.
/// </summary>
public sealed class KeychainIdentityTokenStore : IIdentityTokenStore
{
    /// <summary>
    /// A single fixed key, so the keychain holds at most one refresh token for all accounts; saving
    /// overwrites and clearing removes it.
    /// </summary>
    private const string Key = "Identity-RefreshToken";

    private readonly IKeychainService _keychain;

    public KeychainIdentityTokenStore(IKeychainService keychainService)
    {
        _keychain = keychainService;
    }

    public Task<string?> LoadRefreshTokenAsync() => _keychain.Retrieve(Key);

    public Task SaveRefreshTokenAsync(string refreshToken) => _keychain.Store(Key, refreshToken);

    public Task ClearAsync() => _keychain.Delete(Key);
}
