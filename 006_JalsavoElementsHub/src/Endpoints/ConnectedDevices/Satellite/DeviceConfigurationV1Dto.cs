using System;
using System.Text.Json;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// <see cref="DeviceConfigurationEndpoints.GetDeviceConfigurationV1(System.Security.Claims.ClaimsPrincipal, string, System.Threading.CancellationToken)"/>
/// </summary>
/// <param name="DeviceId">The ID of the (connected) device.</param>
/// <param name="DeviceSerialNumber">The device (body) serial number.</param> 
/// <param name="IsLoaded">Whether a configuration has been loaded.</param>
/// <param name="ImportedAt">The time the configuration was imported. In UTC.</param>
/// <param name="Configuration">The configuration properties.</param>
public record DeviceConfigurationV1Dto
{
    /// <summary>
    /// The ID of the (connected) device.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// The device (body) serial number.
    /// </summary>
    public required string DeviceSerialNumber { get; init; }

    /// <summary>
    /// Whether a configuration has been loaded.
    /// </summary>
    public required bool IsLoaded { get; init; }

    /// <summary>
    /// The time the configuration was imported. In UTC.
    /// </summary>
    public DateTimeOffset? ImportedAt { get; init; }

    /// <summary>
    /// The configuration properties.
    /// </summary>
    public JsonElement? Configuration { get; init; }
}
