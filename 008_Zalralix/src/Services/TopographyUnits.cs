namespace Zalralix.Services;

/// <summary>
/// Shared height-unit helpers for topography data. The unit conversions are a plain ratio to metres.
/// </summary>
public static class TopographyUnits
{
    /// <summary>Perceived (parallax) units are prefixed with "P-".</summary>
    public static bool IsPerceived(string? unit)
        => unit?.Trim().StartsWith("P-", StringComparison.Ordinal) == true;

    /// <summary>Size of one <paramref name="unit"/> in metres, or <c>null</c> for unknown units.</summary>
    public static double? MetresPer(string? unit) => unit?.Trim() switch
    {
        "m" => 1.0,
        "mm" => 1e-3,
        "µm" or "μm" or "um" or "P-µm" or "P-μm" or "P-um" => 1e-6,
        "nm" => 1e-9,
        _ => null,
    };
}
