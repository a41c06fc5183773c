using System.Security.Claims;

namespace Jalsavo.SeltaVex.Licensing;

/// <summary>
/// Fluent builder for the unsigned claims of a licence token: the reserved claims
/// (token version, type, identifier, device lock, the targeted module or feature) plus optional
/// claims (licensee, licensor, host).
/// </summary>
public sealed class LicenceClaimsBuilder
{
    /// <summary>
    /// Order follows insertion; Set moves a replaced claim to the end, so consumers must look
    /// claims up by type, not by position.
    /// </summary>
    private readonly List<Claim> _claims;

    private LicenceClaimsBuilder(string tokenType)
    {
        // Every token starts with these four reserved claims, so a builder can never produce an
        // empty claim list for the generator.
        _claims = new List<Claim>
        {
            new("TokenVersion", 1.ToString()),
            new("TokenType", tokenType),
            new("TokenIdentifier", Guid.NewGuid().ToString("N")),
            // Device lock defaults off; LockToDevice enables it.
            new("IsDeviceLocked", bool.FalseString),
        };
    }

    /// <summary>Licence for a whole device module.</summary>
    public static LicenceClaimsBuilder Module(string moduleId, bool moduleValue = true)
    {
        LicenceClaimsBuilder builder = new("Module Licence");
        builder._claims.Add(new Claim("ModuleID", moduleId));
        // Stored as bool.ToString(), so the value is "True" or "False" with a capital first
        // letter.
        builder._claims.Add(new Claim("ModuleValue", moduleValue.ToString()));
        return builder;
    }

    /// <summary>Licence for an optional capability.</summary>
    public static LicenceClaimsBuilder Feature(string featureId)
    {
        LicenceClaimsBuilder builder = new("Feature");
        builder._claims.Add(new Claim("FeatureID", featureId));
        return builder;
    }

    /// <summary>
    /// Marks the token as device-locked and optionally binds it to a device ID and serial number.
    /// </summary>
    public LicenceClaimsBuilder LockToDevice(string? deviceId = null, string? deviceSerial = null)
    {
        // Set rather than Add, so the default "False" claim is replaced and never appears next to
        // "True".
        Set("IsDeviceLocked", bool.TrueString);
        // Blank or whitespace IDs add no claim at all; calling this twice adds a second DeviceID
        // or DeviceSn claim.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            _claims.Add(new Claim("DeviceID", deviceId.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(deviceSerial))
        {
            _claims.Add(new Claim("DeviceSn", deviceSerial.Trim()));
        }

        return this;
    }

    /// <summary>Optional expected PC host name.</summary>
    public LicenceClaimsBuilder WithHostId(string hostId)
    {
        // A null host name still adds the claim, with an empty value; repeated calls add
        // duplicates.
        _claims.Add(new Claim("HostID", hostId?.Trim() ?? string.Empty));
        return this;
    }

    /// <summary>Optional human-readable module name.</summary>
    public LicenceClaimsBuilder WithModuleName(string moduleName)
    {
        _claims.Add(new Claim("Module_Name", moduleName));
        return this;
    }

    /// <summary>Optional licensee (customer) details.</summary>
    public LicenceClaimsBuilder WithLicensee(string company, string user)
    {
        // Null parts become empty claims, so both licensee claims are always present together.
        _claims.Add(new Claim("LicenseeCompany", company?.Trim() ?? string.Empty));
        _claims.Add(new Claim("LicenseeUser", user?.Trim() ?? string.Empty));
        return this;
    }

    /// <summary>Optional licensor (publisher) details.</summary>
    public LicenceClaimsBuilder WithLicensor(string company, string user)
    {
        // Unlike WithLicensee, null arguments are not tolerated here and throw on Trim.
        _claims.Add(new Claim("LicensorCompany", company.Trim()));
        _claims.Add(new Claim("LicensorUser", user.Trim()));
        return this;
    }

    /// <summary>
    /// Supplies a specific token identifier instead of the random one.
    /// </summary>
    public LicenceClaimsBuilder WithTokenIdentifier(string tokenIdentifier)
    {
        // Replaces the random GUID; the value is taken as given, without trimming or format
        // checks.
        Set("TokenIdentifier", tokenIdentifier);
        return this;
    }

    /// <summary>Returns the assembled claims, ready for <see cref="LicenceGenerator.GenerateToken"/>.</summary>
    public IReadOnlyList<Claim> Build() => _claims.ToArray();

    /// <summary>Sets a claim, replacing any existing claim of the same type.</summary>
    private void Set(string type, string value)
    {
        _claims.RemoveAll(claim => claim.Type == type);
        _claims.Add(new Claim(type, value));
    }
}
