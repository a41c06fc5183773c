/*
 * Creates random 16-byte salts and derives a 32-byte key from a password and a Base64 salt, using
 * PBKDF2-HMAC-SHA256 with 210,000 iterations.
 */
using System.Security.Cryptography;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// PBKDF2-derived keys for encrypting the per-vault blob key.
/// </summary>
public static class VaultCrypto
{
    private const int Iterations = 210_000;
    private const int KeySize = 32;
    private const int SaltSize = 16;

    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    public static byte[] DeriveBlobKey(string password, string saltBase64)
    {
        // Invalid Base64 throws FormatException. The same password and salt always yield the same
        // key.
        var salt = Convert.FromBase64String(saltBase64);
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
    }
}
