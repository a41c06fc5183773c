using System;
using System.Security.Cryptography;

namespace Database.Files.Disk;

/// Pure whole-blob AES-GCM transform for the encryption-at-rest feature: an "OMXE" + nonce + tag + ciphertext container format
public static class BlobCrypto
{
	/// <summary>
	/// Four marker bytes at offset 0; plaintext that happens to start with them is read back as
	/// encrypted, so the marker decides the path taken on load.
	/// </summary>
	private static readonly byte[] Magic = [ (byte) 'O', (byte) 'M', (byte) 'X', (byte) 'E' ];
	private const int NonceSize = 12;
	private const int TagSize = 16;

	/// True when the bytes carry the encrypted-blob magic
	public static bool IsEncrypted(ReadOnlySpan<byte> data)
	=> data.Length >= Magic.Length && data[ .. Magic.Length ].SequenceEqual(Magic);

	/// Encrypts with the supplied key. Returns OMXE magic + nonce + tag + ciphertext
	public static byte[] Encrypt(byte[] plaintext, byte[] key)
	{
		// Output length is the plaintext length plus 32 bytes of header: 4 magic, 12 nonce, 16
		// tag. A 100-byte input gives a 132-byte blob.
		byte[] data = new byte[ Magic.Length + NonceSize + TagSize + plaintext.Length ];
		Span<byte> magic = data.AsSpan( 0, Magic.Length ), nonce = data.AsSpan( Magic.Length, NonceSize ), tag = data.AsSpan( Magic.Length + NonceSize, TagSize ), ciphertext = data.AsSpan( Magic.Length + NonceSize + TagSize );
		Magic.CopyTo( magic );
		// A fresh random nonce per call, so the same plaintext under the same key never gives the
		// same bytes.
		RandomNumberGenerator.Fill( nonce );
		using AesGcm aes = new( key, TagSize );
		aes.Encrypt( nonce, plaintext, ciphertext, tag );
		return data;
	}

	/// Decrypts an OMXE blob with the supplied key. Throws `CryptographicException` on authentication failure
	public static byte[] Decrypt(byte[] data, byte[] key)
	{
		// Offsets mirror Encrypt exactly; changing one layout without the other breaks every
		// stored blob.
		ReadOnlySpan<byte> nonce = data.AsSpan( Magic.Length, NonceSize ), tag = data.AsSpan( Magic.Length + NonceSize, TagSize ), ciphertext = data.AsSpan( Magic.Length + NonceSize + TagSize );
		byte[] plain = new byte[ ciphertext.Length ];
		using AesGcm aes = new( key, TagSize );
		// Throws if the key is wrong or any byte of nonce, tag or ciphertext changed; no partial
		// plaintext is returned.
		aes.Decrypt( nonce, ciphertext, tag, plain );
		return plain;
	}
}
