namespace Jalsavo.SeltaVex.Helpers;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Crypto helper docs
/// </summary>
public static class CryptoHelper
{
    /// <summary>
    /// Converts a string to SHA-256 hash hex string.
    /// </summary>
    /// <param name="inputString">The input string</param>
    public static string ToSha256(this string inputString)
    {
        // UTF-8 bytes are hashed, so the same text always gives the same 64-character lowercase
        // hex digest.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(inputString));
        return ConvertBytesToHexString(bytes);
    }

    /// <summary>
    /// Converts byte array to a lowercase hex string.
    /// </summary>
    /// <param name="bytes">The byte array</param>
    private static string ConvertBytesToHexString(byte[] bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generate de download code
    /// </summary>
    /// <param name="parameters">The code string parameters</param>
    public static string GenerateDownloadCode(params string[] parameters)
    {
        // Parameters are joined with "-", so ("a-b") and ("a","b") produce the same code; a null
        // element becomes an empty string.
        var parametersString = string.Join("-", parameters);
        return ToSha256($"ril-{parametersString}-lir");
    }
}
