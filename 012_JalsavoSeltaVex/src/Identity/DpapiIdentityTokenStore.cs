/*
 * Keeps one refresh token as a UTF-8 string encrypted with Windows DPAPI for the current user, in
 * the single file given at construction. Save encrypts and overwrites the file, load decrypts it
 * and clear deletes it; each runs synchronously and returns a completed task.
 */
using System.Text;
using System.Security.Cryptography;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>A single refresh token protected at rest with Windows DPAPI (current user).</summary>
/// <remarks>
/// The token never leaves the machine: DPAPI binds the ciphertext to the Windows account, so a
/// copied file is useless elsewhere.
/// </remarks>
public sealed class DpapiIdentityTokenStore : IIdentityTokenStore
{
    private readonly string _filePath;

    public DpapiIdentityTokenStore(string filePath)
    {
        _filePath = filePath;
    }

    public Task<string?> LoadRefreshTokenAsync()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return Task.FromResult<string?>(null);
            }
            byte[] protectedBytes = File.ReadAllBytes(_filePath);
            byte[] plain = Protect(protectedBytes, protect: false);
            return Task.FromResult<string?>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            // Any read or decryption failure, such as a file written under another Windows
            // account, yields null, the same result as having no stored token.
            RLog.Warning(ex, "Stored identity token could not be read from {path}", _filePath);
            return Task.FromResult<string?>(null);
        }
    }

    public Task SaveRefreshTokenAsync(string refreshToken)
    {
        // A bare file name gives no directory part, so nothing is created; CreateDirectory does
        // nothing if the folder already exists.
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        byte[] plain = Encoding.UTF8.GetBytes(refreshToken);
        byte[] stored = Protect(plain, protect: true);
        // Errors here are not caught and reach the caller.
        File.WriteAllBytes(_filePath, stored);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // File.Delete does not throw when the file is absent, so clearing twice is harmless.
        File.Delete(_filePath);
        return Task.CompletedTask;
    }

#pragma warning disable CA1416 // ProtectedData is Windows-only.
    /// <summary>
    /// No extra entropy is passed, so the current user's DPAPI key alone decides whether data can
    /// be unprotected.
    /// </summary>
    private static byte[] Protect(byte[] data, bool protect)
    {
        return protect
            ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
            : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }
#pragma warning restore CA1416
}
