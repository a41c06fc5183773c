/*
 * Turns a byte array into its SHA-256 digest as a lowercase hex string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.Vault.Database.Helpers;

public static class HashHelpers
{
    public static string ComputeSha256Hash(byte[] rawData)
    {
        byte[] hashBytes = SHA256.HashData(rawData);
        StringBuilder builder = new StringBuilder();
        // Each of the 32 digest bytes becomes two lowercase hex digits ("x2"), so the result is
        // always 64 characters long, even for an empty input.
        foreach (byte t in hashBytes)
        {
            builder.Append(t.ToString("x2"));
        }
        
        return builder.ToString();
    }
}
