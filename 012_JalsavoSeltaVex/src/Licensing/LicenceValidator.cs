using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

using Microsoft.IdentityModel.Tokens;

using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Licensing;

/// <summary>
/// Verifies licence tokens against the public keys supplied by the key provider.
/// </summary>
public sealed class LicenceValidator
{
    /// <summary>
    /// Shared by all instances and never cleared, so each distinct PEM is imported only once per
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RsaSecurityKey> _signingKeys = new();
    private static readonly JwtSecurityTokenHandler _handler = new();

    private readonly ILicenceKeyProvider _keyProvider;

    public LicenceValidator(ILicenceKeyProvider keyProvider) => _keyProvider = keyProvider;

    /// <summary>
    /// Verifies the token and extracts its claims. Tries every public key so tokens signed
    /// with any of them validate.
    /// </summary>
    public TokenStatus Validate(string token, out IReadOnlyList<Claim> claims)
    {
        claims = Array.Empty<Claim>();

        if (string.IsNullOrEmpty(token))
        {
            return TokenStatus.Invalid;
        }

        // Checked first so an expired token reports Expired even if no key matches its signature.
        if (IsExpired(token))
        {
            return TokenStatus.Expired;
        }

        // With several keys, the result comes from the last key that failed, e.g. Invalid after an
        // earlier InvalidSignature.
        TokenStatus failure = TokenStatus.Invalid;

        foreach (string publicKeyPem in _keyProvider.GetPublicKeysPem())
        {
            try
            {
                ClaimsPrincipal principal = _handler.ValidateToken(
                    token,
                    BuildParameters(publicKeyPem, validateLifetime: true),
                    out SecurityToken _);

                claims = principal.Claims.ToArray();
                return TokenStatus.Valid;
            }
            catch (SecurityTokenExpiredException)
            {
                // Expiry does not depend on the key, so trying the remaining keys would not help.
                return TokenStatus.Expired;
            }
            catch (SecurityTokenInvalidSignatureException)
            {
                failure = TokenStatus.InvalidSignature;
            }
            catch (Exception exception)
            {
                RLog.Debug(exception, "Licence token validation failed for one key");
                failure = TokenStatus.Invalid;
            }
        }

        return failure;
    }

    /// <summary>
    /// Reads a licence token's claims after verifying its signature but without checking its
    /// lifetime. Returns null when no key verifies the token.
    /// </summary>
    public IReadOnlyList<Claim>? ReadClaims(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        foreach (string publicKeyPem in _keyProvider.GetPublicKeysPem())
        {
            try
            {
                ClaimsPrincipal principal = _handler.ValidateToken(
                    token,
                    BuildParameters(publicKeyPem, validateLifetime: false),
                    out SecurityToken _);

                // The first key that verifies wins; an expired but correctly signed token still
                // returns its claims.
                return principal.Claims.ToArray();
            }
            catch (Exception exception)
            {
                RLog.Debug(exception, "Licence token claim read failed for one key");
            }
        }

        return null;
    }

    /// <summary>
    /// Human-readable summary of a licence token: its identifier and expiry. The signature is
    /// not verified, so the result is for diagnostics only.
    /// </summary>
    public static string Describe(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return "<empty>";
        }

        if (!_handler.CanReadToken(token))
        {
            return "<unreadable>";
        }

        try
        {
            JwtSecurityToken jwt = _handler.ReadJwtToken(token);
            string? identifier = jwt.Claims.FirstOrDefault(claim => claim.Type == "TokenIdentifier")?.Value;
            // ValidTo is DateTime.MinValue when the token has no exp claim.
            string expiry = jwt.ValidTo == DateTime.MinValue ? "no expiry" : jwt.ValidTo.ToString("yyyy-MM-dd");
            return (identifier ?? "<no identifier>") + ", expires " + expiry;
        }
        catch (Exception)
        {
            return "<unreadable>";
        }
    }

    /// <summary>
    /// Expiry-only read used to pick between Invalid and Expired: no signature or other claim
    /// verification, comparing against UTC with the same leeway the full validation grants.
    /// </summary>
    private static bool IsExpired(string token)
    {
        if (!_handler.CanReadToken(token))
        {
            return false;
        }

        try
        {
            DateTime expires = _handler.ReadJwtToken(token).ValidTo;
            // For example, a token that expired 4 minutes ago with the default 5-minute skew is
            // not counted as expired yet.
            return expires != DateTime.MinValue && expires.Add(TokenValidationParameters.DefaultClockSkew) < DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            // Malformed tokens fall through to full validation, which reports them correctly.
            RLog.Debug(exception, "Could not read the licence token's expiry; falling back to full validation");
            return false;
        }
    }

    private static TokenValidationParameters BuildParameters(string publicKeyPem, bool validateLifetime)
    {
        return new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = validateLifetime,
            IssuerSigningKey = _signingKeys.GetOrAdd(publicKeyPem, CreateSigningKey),
        };
    }

    private static RsaSecurityKey CreateSigningKey(string publicKeyPem)
    {
        RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem.AsSpan());
        return new RsaSecurityKey(rsa);
    }
}
