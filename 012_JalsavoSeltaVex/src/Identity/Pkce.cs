using System.Security.Cryptography;
using System.Text;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>PKCE (RFC 7636) verifier/challenge pairs and random URL-safe strings.</summary>
public static class Pkce
{
    /// <summary>Creates a code verifier and its S256 challenge.</summary>
    public static (string Verifier, string Challenge) Create()
    {
        string verifier = RandomUrlSafeString();
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>A random base64url string of <paramref name="byteCount"/> random bytes.</summary>
    public static string RandomUrlSafeString(int byteCount = 32) => Base64Url(RandomNumberGenerator.GetBytes(byteCount));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
