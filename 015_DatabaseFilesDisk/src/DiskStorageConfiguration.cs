using Jalsavo.Vault.Database.Configurations;

namespace Database.Files.Disk;

/// Configuration for the Disk files backend: the storage root folder
public class DiskStorageConfiguration : IFileStorageConfiguration
{
	/// <summary>
	/// May be relative; the service resolves it to a full path on connect.
	/// </summary>
	public readonly string StoragePath;

	/// Optional 32-byte AES-256-GCM key for encryption-at-rest of stored files (null = legacy plaintext)
	public readonly byte[]? EncryptionKey;

	/// <summary>
	/// Private so instances are built only through Configure.
	/// </summary>
	private DiskStorageConfiguration(string storagePath, byte[]? encryptionKey)
	{
		StoragePath = storagePath;
		EncryptionKey = encryptionKey;
	}

	/// Configures the database using the specified storage path and an optional 32-byte AES-256-GCM encryption key (null = legacy plaintext)
	public static DiskStorageConfiguration Configure(string storagePath, byte[]? encryptionKey = null)
	=> new( storagePath, encryptionKey );
}
