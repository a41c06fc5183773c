using System.Security.Cryptography;

namespace Jalsavo.AppearanceElements.Porters.Base;

public static class CryptoHelper
{
    /// <summary>
    /// SHA-256 of the bytes as a 64-character lowercase hex string.
    /// </summary>
    public static async Task<string> ToSha256(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexStringLower(hash);
    }
}
