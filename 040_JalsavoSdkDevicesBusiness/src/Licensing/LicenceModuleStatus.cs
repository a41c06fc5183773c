namespace Jalsavo.Sdk.Devices.Business.Licensing;

/// <summary>
/// Result of asking whether a feature module is available.
/// </summary>
public record LicenceModuleStatus
{
    /// <summary>
    /// Whether the queried module is licensed.
    /// </summary>
    public required bool IsLicensed { get; init; }

    /// <summary>
    /// When the entitlement lapses; <see langword="null"/> for an indefinite purchase.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Why this module is unavailable (or <see cref="LicenceUnavailableReason.Licensed"/>).
    /// </summary>
    public LicenceUnavailableReason Reason { get; init; } = LicenceUnavailableReason.NotFound;

    /// <summary>
    /// A valid entitlement.
    /// </summary>
    /// <param name="expiresAt">When it lapses; <see langword="null"/> for indefinite.</param>
    public static LicenceModuleStatus Licensed(DateTimeOffset? expiresAt) => new()
    {
        IsLicensed = true,
        ExpiresAt = expiresAt,
        Reason = LicenceUnavailableReason.Licensed
    };

    /// <summary>
    /// A status describing <b>why</b> the module is unavailable.
    /// </summary>
    /// <param name="reason">Why it is unavailable.</param>
    /// <param name="expiresAt">The (lapsed) expiry, when the entitlement expired.</param>
    public static LicenceModuleStatus Unavailable(LicenceUnavailableReason reason,
        DateTimeOffset? expiresAt = null) => new()
    {
        IsLicensed = false,
        ExpiresAt = expiresAt,
        Reason = reason
    };
}
