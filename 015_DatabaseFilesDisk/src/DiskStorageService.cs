using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;
using Jalsavo.Vault.Database.Helpers;
using Jalsavo.Vault.Database.Contracts;
using Jalsavo.Vault.Database.Configurations;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Database.Files.Disk;

/// <summary>Stores each measurement file in an individual file under the storage root folder, sharded by the first four characters of its hash</summary>
public class DiskStorageService : IMeasurementsFileStorageService
{
	private DiskStorageConfiguration? _configuration;
	private string _storagePath = default!;
	private byte[]? _encryptionKey;

	/// Connects to a disk storage file.
	public Task Connect(IFileStorageConfiguration configuration)
	{
		_configuration = configuration as DiskStorageConfiguration;
		// Full path is needed because RemoveEmptyFolders compares path lengths against this root
		// to know when to stop.
		_storagePath = Path.GetFullPath( _configuration!.StoragePath );
		_encryptionKey = _configuration.EncryptionKey;
		return Task.CompletedTask;
	}

	/// Disconnects from the disk
	public Task Disconnect() => Task.CompletedTask;

	private string GetFilename(string vaultId, string identifier, bool create)
	{
		// Needs an identifier of at least four characters, else indexing throws. Hash "ab12ef..."
		// lands under vaultId/a/b/1/2/ab12ef...
		string folderName = Path.Combine( _storagePath, vaultId, identifier[ 0 ].ToString(), identifier[ 1 ].ToString(), identifier[ 2 ].ToString(), identifier[ 3 ].ToString() );
		string filename = Path.Combine( folderName, identifier );
		if ( create && !Directory.Exists( folderName ) )
		{
			Directory.CreateDirectory( folderName );
		}
		return filename;
	}

	/// Stores data to a file, returning the file's information and whether a new file was created (false when an existing one was reused).
	public async Task<(PersistedFileInfo, bool isCreated)> StoreFile(string vaultId, byte[] data, string mimeType)
	{
		// The copy is hashed and written, so later changes to the caller's array don't affect the
		// stored file.
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to store a file to an unconnected disk storage." );

		// Generate a new file identifier - a SHA-256 hash of the array
		byte[] bytes = [ .. data ];
		string sha256 = HashHelpers.ComputeSha256Hash( bytes );
		PersistedFileInfo info = new()
		{
			Identifier = sha256,
			MimeType = mimeType,
			Hash = new()
			{
				Algorithm = HashAlgorithms.Sha256,
				Hash = sha256
			}
		};
		string path = GetFilename( vaultId, info.Identifier, true );

		// Check if a file with the specified identifier already exists
		bool fileExists = File.Exists( path );
		// An existing file with this hash name is taken as the same content and is not rewritten,
		// even under a different key.
		bool isCreated = !fileExists;

		// If no file exists, write to disk
		if ( !fileExists )
		{
			// Write to a temporary file and rename it once complete - so, in the event that the process crashes, we don't store a corrupted/incomplete file
			string temporaryPath = path + ".tmp";
			try
			{
				// The hash is over plaintext, so the name stays the same whether or not the file
				// is encrypted.
				await File.WriteAllBytesAsync( temporaryPath, _encryptionKey is not null ? BlobCrypto.Encrypt( bytes, _encryptionKey ) : bytes );
				// Overwrite is allowed since another store of the same content may have finished
				// between the existence check and this move.
				File.Move( temporaryPath, path, true );
			}
			catch
			{
				// It's quite a dramatic cleanup to re-throw an exception, but in any case the file will be corrupted at the filename destination
				if ( File.Exists( temporaryPath ) )
				{
					File.Delete( temporaryPath );
				}
				// Rethrown so the caller never receives info for a file that was not written.
				throw;
			}
		}

		return (info, isCreated);
	}

	/// Loads a file from disk.
	public async Task<byte[]> LoadFile(string vaultId, string identifier, HashData? hashCheck = null)
	{
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to load a file from an unconnected disk storage." );

		string path = GetFilename( vaultId, identifier, false );

		// Try to load the file, if exist
		try
		{
			// A missing file raises an IOException subtype and is reported as not found;
			// decryption and hash failures pass through unchanged.
			byte[] data = await File.ReadAllBytesAsync( path );
			// Encrypted-at-rest blobs must be transparently decrypted before the hash check (which is over plaintext)
			if ( BlobCrypto.IsEncrypted( data ) )
			{
				if ( _encryptionKey is null )
				{
					throw new VaultFileAccessException( $"Blob {identifier} is encrypted but the storage was opened without a key." );
				}
				data = BlobCrypto.Decrypt( data, _encryptionKey );
			}
			VerifyHash( path, identifier, hashCheck, data );
			return data;
		}
		catch ( IOException ex )
		{
			throw new VaultFileNotFoundException( path, "Unable to load file.", ex );
		}
	}

	/// An explicit <paramref name="hashCheck"/> supplies the expected hash instead of the filename - but only SHA-256 (the only algorithm we compute over the content) is trusted
	private static void VerifyHash(string path, string identifier, HashData? hashCheck, byte[] data)
	{
		// Falls back to the filename, which is the SHA-256 of the plaintext, when no usable
		// SHA-256 check is given. Other algorithms are ignored.
		string? expected = hashCheck is { Algorithm: HashAlgorithms.Sha256, Hash: { Length: > 0 } given } ? given : identifier;
		if ( string.IsNullOrWhiteSpace( expected ) )
		{
			return;
		}

		string actual = HashHelpers.ComputeSha256Hash( data );
		// Case-insensitive so hex in either case matches.
		if ( string.Equals( actual, expected, StringComparison.OrdinalIgnoreCase ) )
		{
			return;
		}

		throw new VaultFileCorruptException( path, expected, actual );
	}

	/// Disk blobs are stored individually, so re-encryption is a straight per-file pass - no packed-slab allowance required. Bounded memory: one blob at a time
	public async Task ReEncryptFiles(string vaultId, byte[] newEncryptionKey, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
	{
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to re-encrypt files of an unconnected disk storage." );
		string root = Path.Combine( _storagePath, vaultId );
		if ( Directory.Exists( root ) )
		{
			// The full list is taken up front so the rewrites below don't disturb the directory
			// walk.
			List<string> files = [ .. Directory.EnumerateFiles( root, "*", SearchOption.AllDirectories ) ];
			int processed = 0;
			foreach ( string path in files )
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Every file under the vault is treated as a blob, including any leftover .tmp
				// file.
				byte[] data = await File.ReadAllBytesAsync( path, cancellationToken );
				// Blobs carrying the magic are decrypted with the current key; plaintext blobs are taken as they are
				byte[] plaintext;
				if ( BlobCrypto.IsEncrypted( data ) )
				{
					if ( _encryptionKey is null )
					{
						throw new VaultFileAccessException( $"Blob {Path.GetFileName(path)} is encrypted but the storage was opened without a key." );
					}
					plaintext = BlobCrypto.Decrypt( data, _encryptionKey );
				}
				else
				{
					plaintext = data;
				}
				// Each file is replaced through a temporary file; a crash mid-pass leaves files under a mix of old and new
				// keys, which the magic check on each file tolerates only while the old key is
				// still held.
				string temporaryPath = path + ".tmp";
				try
				{
					await File.WriteAllBytesAsync( temporaryPath, newEncryptionKey is not null ? BlobCrypto.Encrypt( plaintext, newEncryptionKey ) : plaintext, cancellationToken );
					File.Move( temporaryPath, path, true );
				}
				catch
				{
					if ( File.Exists( temporaryPath ) )
					{
						File.Delete( temporaryPath );
					}
					throw;
				}
				processed++;
				progress?.Report( (double) processed / files.Count );
			}
		}
		// The new key is used for later reads only after every file has been rewritten.
		_encryptionKey = newEncryptionKey;
		progress?.Report( 1.0 );
	}

	/// Deletes a file from disk
	public Task DeleteFile(string vaultId, string identifier)
	{
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to load a file from an unconnected disk storage." );
		string path = GetFilename( vaultId, identifier, false );

		// Delete the file, if exists
		if ( File.Exists( path ) )
		{
			File.Delete( path );
		}

		// Remove empty directories, walking up towards the storage root
		string folder = Path.Combine( path, ".." );
		RemoveEmptyFolders( folder );
		return Task.CompletedTask;
	}

	/// Returns the size of a stored file in bytes, or 0 if the file doesn't exist. One stat call - no file read.
	public Task<long> GetFileSize(string vaultId, string identifier)
	{
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to query a file size from an unconnected disk storage." );
		FileInfo info = new( GetFilename( vaultId, identifier, false ) );
		// A missing file reports 0 rather than throwing. On encrypted storage this is the on-disk
		// size, 32 bytes more than the content.
		return Task.FromResult( info.Exists ? info.Length : 0L );
	}

	/// Enumerates every blob under the vault's shard tree, lazily off the directory enumerator.
	public async IAsyncEnumerable<StoredFileEntry> EnumerateFiles(string vaultId)
	{
		ExceptionHelper.ExpectNotNull<UninitializedVaultServiceException>( _configuration, "Tried to enumerate files of an unconnected disk storage." );
		string root = Path.Combine( _storagePath, vaultId );
		if ( !Directory.Exists( root ) )
		{
			yield break;
		}
		foreach ( string path in Directory.EnumerateFiles( root, "*", SearchOption.AllDirectories ) )
		{
			FileInfo info = new( path );
			// The name is the hash identifier; the length is the on-disk size, including any
			// encryption header.
			yield return new StoredFileEntry( info.Name, info.Length );
		}
		// The disk directory walk is synchronous
		await Task.CompletedTask;
	}

	private void RemoveEmptyFolders(string path)
	{
		// Determine the folder path and check if the folder is empty; if so, delete it
		string folderPath = Path.GetFullPath( path );
		if ( !Directory.Exists( folderPath ) )
		{
			return;
		}
		if ( Directory.GetFiles( folderPath ).Length + Directory.GetDirectories( folderPath ).Length > 0 )
		{
			return;
		}

		// See if we're near the root path of the filestorage - in this case we need to stop searching
		if ( folderPath.Length <= _storagePath.Length )
		{
			return;
		}

		// The folder was empty, so we can safely delete it and recursively check it's parent
		Directory.Delete( path );
		// Walks upward one level at a time, ending at the first non-empty folder.
		RemoveEmptyFolders( Path.Combine( folderPath, ".." ) );
	}
}
