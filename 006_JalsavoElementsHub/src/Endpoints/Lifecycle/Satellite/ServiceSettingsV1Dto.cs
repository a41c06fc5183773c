using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.Lifecycle.Satellite;

/// <summary>
/// Request payload for initializing services.
/// </summary>
public record ServiceSettingsV1Dto
{
    /// <summary>
    /// The absolute data directory path used to search for configuration files.
    /// </summary>
    [Required]
    public required string DataDirectory { get; init; }

    /// <summary>
    /// The absolute log directory path used for service logs.
    /// </summary>
    [Required]
    public required string LogDirectory { get; init; }
}
