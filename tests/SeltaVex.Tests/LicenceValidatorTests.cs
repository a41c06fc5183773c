/*
 * Checks that the licence validator refuses a well-formed RS256 token whose signature is random
 * bytes, hands back no claims for it, and marks empty or malformed text as invalid.
 */
using System.Security.Cryptography;
using System.Text;
using Jalsavo.SeltaVex.Licensing;

namespace SeltaVex.Tests;

public class LicenceValidatorTests
{
    /// <summary>A provider handing in one public key; the key signs nothing.</summary>
    private sealed class OneKeyProvider : ILicenceKeyProvider
    {
        private readonly string pem = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();

        public IReadOnlyList<string> GetPublicKeysPem() => [pem];
    }

    /// <summary>
    /// Base64url form: padding is removed, and "+" and "/" become "-" and "_".
    /// </summary>
    private static string Base64Url(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void TokenWhoseSignatureDoesNotVerify_IsRefused()
    {
        var validator = new LicenceValidator(new OneKeyProvider());
        var exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        var token = Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." +
                    Base64Url("{\"TokenIdentifier\":\"t1\",\"exp\":" + exp + "}") + "." +
                    Convert.ToBase64String(RandomNumberGenerator.GetBytes(256)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.Equal(TokenStatus.InvalidSignature, validator.Validate(token, out var claims));
        Assert.Empty(claims);
        Assert.Null(validator.ReadClaims(token));
        // Text that cannot be parsed as a token yields Invalid rather than InvalidSignature.
        Assert.Equal(TokenStatus.Invalid, validator.Validate("", out _));
        Assert.Equal(TokenStatus.Invalid, validator.Validate("not-a-token", out _));
    }
}
