namespace Zalralix.Mcp;

/// <summary>
///     The legacy peer's permission level.
/// </summary>
public enum McpLegacyLevel
{
    /// <summary>Queries, event streams and health only.</summary>
    Read,

    /// <summary>Everything <see cref="Read" /> has, plus device, profile, calibration and measurement operations.</summary>
    Ask,

    /// <summary>Full operator control.</summary>
    Full
}
