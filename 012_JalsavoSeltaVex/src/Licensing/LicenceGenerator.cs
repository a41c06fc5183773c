using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

using Microsoft.IdentityModel.Tokens;

namespace Jalsavo.SeltaVex.Licensing;

/// <summary>
/// Issues licence tokens: the private-key side of the pair. <see cref="LicenceValidator"/>
/// verifies them with the public key.
/// </summary>
public static class LicenceGenerator
{
    /// <summary>
    /// Signs the claims into a JWT without issuer or audience.
    /// </summary>
    /// <param name="claims">Claims built by <see cref="LicenceClaimsBuilder.Build"/>.</param>
    /// <param name="notBefore">The token is invalid before this moment.</param>
    /// <param name="expires">The token is invalid from this moment on.</param>
    /// <param name="privateKeyPem">The RSA private key, PEM.</param>
    /// <param name="securityAlgorithm">
    /// Signature algorithm URI; defaults to RSA-SHA256.
    /// </param>
    public static string GenerateToken(
        IReadOnlyList<Claim> claims,
        DateTime notBefore,
        DateTime expires,
        string privateKeyPem,
        string securityAlgorithm = SecurityAlgorithms.RsaSha256)
    {
        // Only an empty list is rejected; claims from the builder always pass this check.
        if (claims.Count == 0)
        {
            throw new ArgumentException("Cannot generate a licence token without claims.", nameof(claims));
        }

        // Throws if the PEM holds no readable RSA key; nothing is signed in that case.
        RSA rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());

        // No issuer or audience is set, which is why the validator switches those checks off.
        SecurityTokenDescriptor descriptor = new()
        {
            Subject = new ClaimsIdentity(claims),
            NotBefore = notBefore,
            Expires = expires,
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(rsa), securityAlgorithm),
        };

        JwtSecurityTokenHandler handler = new();
        // CreateToken builds the JWT from the descriptor; WriteToken turns it into the compact
        // header.payload.signature string.
        return handler.WriteToken(handler.CreateToken(descriptor));
    }
}
