namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// Represents a named measurement mode supported by a device, such as "Light/Gloss" or "Gloss".
/// Contains metadata and the device-specific operation parameters.
/// </summary>
public record MeasurementProfile
{
    /// <summary>
    /// Unique identifier for this profile.
    /// </summary>
    public required string Identifier { get; init; }
 
    /// <summary>Human-readable title shown in the UI.</summary>
    public required string Title { get; init; }
    
    /// <summary>Optional description of the profile.</summary>
    public string? Description { get; init; }
    
    /// <summary>
    /// Identifier of the device operation to invoke when measuring in this profile,
    /// e.g. <c>"measure"</c>. Defaults to <c>"measure"</c> if not specified.
    /// </summary>
    public string MeasurementKey { get; init; } = "measure";
 
    /// <summary>Operation parameters specific to this profile.</summary>
    public IReadOnlyList<DeviceOperationParameter> Parameters { get; init; } = [];
    
    /// <summary>
    /// If set, this profile is only available to users with this licence module.
    /// </summary>
    public Guid? RequiredLicenceModuleId { get; init; }
}
