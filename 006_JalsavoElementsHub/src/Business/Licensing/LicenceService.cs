using System.Security.Claims;

using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Licensing;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Licensing;

namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>
/// Production <see cref="ILicenceService"/>: validates installed RTL licence tokens for the hub host.
/// </summary>
public sealed class LicenceService : ILicenceService
{
    private readonly LicenceValidator _validator;
    private readonly LicenceTokenStore _store;
    private readonly LicenceSourceRegistry _sources;
    private readonly string _hostId;

    public LicenceService(LicenceValidator validator, LicenceTokenStore store, LicenceSourceRegistry sources)
    {
        _validator = validator;
        _store = store;
        _sources = sources;
        _hostId = SystemHelper.GetUniqueHardwareId();
    }

    public static string DefaultTokenPath => Path.Combine(AppService.LocalAppData, "Settings", "Licence_Tokens.json");

    /// <summary>Build the service with the hub's licensing key provider and the default token store.</summary>
    public LicenceService(LicenceSourceRegistry sources)
        : this(new LicenceValidator(new HubLicenceKeyProvider()),
            new LicenceTokenStore(DefaultTokenPath), sources)
    { }

    /// <inheritdoc />
    public LicenceModuleStatus GetModuleStatus(Guid moduleId, Device device)
    {
        // Only used when no token is Valid or Expired; each rejected token can raise it by rank
        // via Prefer, never lower it.
        var fallbackReason = LicenceUnavailableReason.NotFound;
        DateTimeOffset? fallbackExpiry = null;
        var sawLicensedOrExpired = false;
        var sawNonExpiringLicence = false;
        DateTimeOffset? licensedExpiry = null;

        // Check both the hub-managed store and the customer-configured sources (file/folder).
        // This covers tokens delivered by update.json, manually placed in the hub dir, or
        // kept in a folder the customer has added as a licence source.
        var allTokens = this.LoadAllTokens();

        foreach (var token in allTokens)
        {
            var tokenStatus = _validator.Validate(token, out var parsedClaims);
            // A token that fails validation may yield no parsed claims, so its claims are read
            // unvalidated to still classify it by module, binding and expiry.
            var claims = parsedClaims.Count > 0 ? parsedClaims : _validator.ReadClaims(token) ?? Array.Empty<Claim>();

            if (!IsTokenForModule(claims, moduleId))
            {
                // Token for another module or token version.
                continue;
            }

            // Checked before the status so a token bound elsewhere reports WrongDevice even if
            // it is also expired or invalid.
            if (!MatchesDeviceBinding(claims, device))
            {
                fallbackReason = Prefer(fallbackReason, LicenceUnavailableReason.WrongDevice);
                continue;
            }

            var expiry = ReadExpiry(claims);
            switch (tokenStatus)
            {
                case TokenStatus.Valid:
                    // An Expired token also sets this flag, so an expired match alone still
                    // returns Licensed with that token's expiry.
                    sawLicensedOrExpired = true;
                    if (expiry is null)
                    {
                        sawNonExpiringLicence = true;
                    }
                    else if (licensedExpiry is null || expiry > licensedExpiry)
                    {
                        licensedExpiry = expiry;
                    }
                    break;
                case TokenStatus.Expired:
                    fallbackReason = Prefer(fallbackReason, LicenceUnavailableReason.Expired);
                    if (fallbackExpiry is null || expiry > fallbackExpiry)
                    {
                        fallbackExpiry = expiry;
                    }
                    break;
                default:
                    fallbackReason = Prefer(fallbackReason, LicenceUnavailableReason.InvalidSignature);
                    break;
            }
        }

        if (sawLicensedOrExpired)
        {
            // Any non-expiring licence wins over dated ones, reported as a null expiry.
            return LicenceModuleStatus.Licensed(sawNonExpiringLicence ? null : licensedExpiry);
        }
        return LicenceModuleStatus.Unavailable(fallbackReason, fallbackExpiry);
    }

    /// <summary>
    /// Tokens held by the hub store plus every token in the configured external sources
    /// (files and folders, the exact same shapes <see cref="LicenceTokenStore.Parse"/> accepts).
    /// A read fault in one source does not prevent tokens from other sources.
    /// </summary>
    private IEnumerable<string> LoadAllTokens() =>
        _store.Load().Concat(_sources.LoadTokens()).Distinct(StringComparer.Ordinal);

    // RIL contract: only TokenVersion 1, the named module, not expired, valid signature, bound to
    // this device by serial number, to this machine (host) when locked to the host, or to the
    // module when neither is set.

    /// <summary>True when the token is version 1 and confines its use to <paramref name="moduleId"/>.</summary>
    private static bool IsTokenForModule(
        IReadOnlyList<Claim> claims,
        Guid moduleId)
    {
        var version = GetClaim(claims, "TokenVersion") ??
            GetClaim(claims, "Token_Version");
        // Tokens missing both version claims give null here and are skipped as not for this
        // module.
        if (version != "1")
        {
            return false;
        }
        // Token bound to a different module.
        if (!Guid.TryParse(GetClaim(claims, "ModuleID"), out var tokenModule) || tokenModule != moduleId)
        {
            return false;
        }

        // An absent or unparseable ModuleValue counts as permission; only an explicit false
        // rejects the token.
        if(!Boolean.TryParse(GetClaim(claims, "ModuleValue"), out var isModuleValue))
        {
            return true;
        }

        return isModuleValue is true;
    }

    private bool MatchesDeviceBinding(IReadOnlyList<Claim> claims, Device device)
    {
        // A missing or unparseable IsDeviceLocked is treated as not device-locked and falls
        // through to the host check.
        if (Boolean.TryParse(GetClaim(claims, "IsDeviceLocked"), out var isLocked) && isLocked)
        {
            var serial = GetClaim(claims, "DeviceSn");
            // Serial numbers are compared trimmed and case-insensitively against every serial the
            // device reports.
            if (!string.IsNullOrWhiteSpace(serial) &&
                device.SerialNumbers.Contains(serial.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            // CaDS-device exception: match by the device's hardware identity.
            var deviceId = GetClaim(claims, "DeviceID");
            return !string.IsNullOrWhiteSpace(deviceId) &&
                   !string.IsNullOrWhiteSpace(device.HardwareId) &&
                   string.Equals(deviceId.Trim(), device.HardwareId.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            var hostId = GetClaim(claims, "HostID");
            // An empty HostID leaves the token unbound, so it matches any host.
            return string.IsNullOrWhiteSpace(hostId) || string.Equals(hostId.Trim(), _hostId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static LicenceUnavailableReason Prefer(LicenceUnavailableReason current, LicenceUnavailableReason candidate)
    {
        // Reason severity for state: expired is most actionable, then failed validation,
        // then a token bound to a different device.
        static int Rank(LicenceUnavailableReason reason) => reason switch
        {
            LicenceUnavailableReason.Expired => 3,
            LicenceUnavailableReason.InvalidSignature => 2,
            LicenceUnavailableReason.WrongDevice => 1,
            _ => 0
        };

        // Ties keep the current reason, so the first reason seen of a given rank is kept.
        return Rank(candidate) > Rank(current) ? candidate : current;
    }

    private static DateTimeOffset? ReadExpiry(IReadOnlyList<Claim> claims)
    {
        var expClaim = GetClaim(claims, "exp");

        if (expClaim is not null && long.TryParse(expClaim, out var exp))
        {
            // exp is Unix seconds, so 0 gives 1970-01-01T00:00:00Z; a non-numeric exp gives null,
            // read as non-expiring.
            return DateTimeOffset.FromUnixTimeSeconds(exp);
        }

        return null;
    }

    private static string? GetClaim(IReadOnlyList<Claim> claims, string type) =>
        claims.FirstOrDefault(claim => claim.Type == type)?.Value;
}
