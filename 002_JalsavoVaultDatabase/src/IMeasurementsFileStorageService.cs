using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.Vault.Database.Configurations;
using Jalsavo.Vault.Database.Contracts;

namespace Jalsavo.Vault.Database;

/// <summary>
/// File store behind the vault; Connect must receive a configuration before files are stored or
/// loaded.
/// </summary>
public interface IMeasurementsFileStorageService
{
    Task Connect(IFileStorageConfiguration configuration);
    Task Disconnect();

    /// <summary>
    /// Stores a file in the vault's file store.
    /// Returns persisted file metadata and a flag indicating whether a new file was created
    /// (true) or an existing file was reused via deduplication (false).
    /// </summary>
    Task<(PersistedFileInfo, bool isCreated)> StoreFile(string vaultId, byte[] data, string mimeType);

    /// <summary>
    /// Loads a file from the vault's file store. If a hash check is provided
    /// and the file does not match its hash then throw an exception.
    /// </summary>
    Task<byte[]?> LoadFile(string vaultId, string identifier, HashData? hashCheck = null);

    /// <summary>
    /// Delete a file from the vault's file store.
    /// </summary>
    Task DeleteFile(string vaultId, string identifier);

    /// <summary>
    /// Size in bytes of the stored file, read without loading its contents.
    /// </summary>
    Task<long> GetFileSize(string vaultId, string identifier);

    /// <summary>
    /// Streams all stored files (including their key) for a vault. For
    /// export tools that move a vault between backends.
    /// </summary>
    IAsyncEnumerable<StoredFileEntry> EnumerateFiles(string vaultId);

    /// <summary>
    /// Re-encrypts every stored file's key under
    /// <paramref name="newEncryptionKey"/> so a caller that re-keys the
    /// database can later reconnect and still decrypt the contents. Default
    /// implementation is a no-op for backends that don't key the DB.
    /// </summary>
    Task ReEncryptFiles(string vaultId, byte[] newEncryptionKey, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
