using System.Threading.Tasks;

namespace CorUI.Services.Keychain
{
    /// <summary>
    /// Service for secure keychain operations across platforms.
    /// Provides cross-platform API for storing, retrieving, and deleting secrets in the OS keychain/keystore.
    /// </summary>
    public interface IKeychainService
    {
        /// <summary>
        /// Stores a key-value pair in the keychain, replacing any existing value.
        /// </summary>
        /// <param name="key">The key to store under</param>
        /// <param name="value">The value to store</param>
        /// <returns>True if successfully stored, false otherwise</returns>
        Task<bool> Store(string key, string value);

        /// <summary>
        /// Retrieves a value from the keychain by key.
        /// </summary>
        /// <param name="key">The key to look up</param>
        /// <returns>The stored value, or null if not found</returns>
        Task<string?> Retrieve(string key);

        /// <summary>
        /// Deletes a key from the keychain.
        /// </summary>
        /// <param name="key">The key to delete</param>
        /// <returns>True if deleted, false if not found or failed</returns>
        Task<bool> Delete(string key);

        /// <summary>
        /// Checks if a key exists in the keychain.
        /// </summary>
        /// <param name="key">The key to check</param>
        /// <returns>True if exists, false otherwise</returns>
        Task<bool> Contains(string key);

        /// <summary>
        /// Stores a credential (service/account pair with password).
        /// This is useful for platform-specific credential storage (e.g., macOS Keychain GenericPassword).
        /// </summary>
        /// <param name="service">The service identifier (e.g., "com.example.app")</param>
        /// <param name="account">The account identifier (e.g., username or email)</param>
        /// <param name="password">The password/secret to store</param>
        /// <returns>True if successfully stored, false otherwise</returns>
        Task<bool> StoreCredential(string service, string account, string password);

        /// <summary>
        /// Retrieves a password from the keychain by service and account.
        /// </summary>
        /// <param name="service">The service identifier</param>
        /// <param name="account">The account identifier</param>
        /// <returns>The password, or null if not found</returns>
        Task<string?> RetrievePassword(string service, string account);

        /// <summary>
        /// Deletes a credential from the keychain.
        /// </summary>
        /// <param name="service">The service identifier</param>
        /// <param name="account">The account identifier</param>
        /// <returns>True if deleted, false if not found or failed</returns>
        Task<bool> DeleteCredential(string service, string account);

        /// <summary>
        /// Checks if a credential exists in the keychain.
        /// </summary>
        /// <param name="service">The service identifier</param>
        /// <param name="account">The account identifier</param>
        /// <returns>True if exists, false otherwise</returns>
        Task<bool> ContainsCredential(string service, string account);
    }
}
