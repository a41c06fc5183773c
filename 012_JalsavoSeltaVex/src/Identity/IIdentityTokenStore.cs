namespace Jalsavo.SeltaVex.Identity;

/// <summary>
/// Provides secure, persistent storage for identity tokens.
/// </summary>
public interface IIdentityTokenStore
{
    /// <summary>
    /// Loads the stored refresh token asynchronously.
    /// </summary>
    /// <returns>Returns the stored token asynchronously.</returns>
    Task<string?> LoadRefreshTokenAsync();

    /// <summary>
    /// Saves the refresh token asynchronously.
    /// </summary>
    /// <param name="refreshToken">The refresh token to save.</param>
    /// <returns>Completes after saving.</returns>
    Task SaveRefreshTokenAsync(string refreshToken);

    /// <summary>
    /// Clears any stored tokens asynchronously.
    /// </summary>
    /// <returns>Completes after clearing.</returns>
    Task ClearAsync();
}
