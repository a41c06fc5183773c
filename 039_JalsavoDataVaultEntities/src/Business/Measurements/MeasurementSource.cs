namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// The device and place a measurement was taken with.
/// </summary>
public record MeasurementSource : IMeasurementSource
{
    public string? DeviceIdentifier { get; set; }
    public string? LocationName { get; set; }
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
}
