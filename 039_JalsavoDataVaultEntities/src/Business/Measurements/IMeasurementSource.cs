/*
 * Describes where a measurement came from: a device identifier, a location name, and latitude and
 * longitude kept as strings.
 */
namespace Jalsavo.DataVault.Entities.Business.Measurements;

public interface IMeasurementSource
{
    string? DeviceIdentifier { get; set; }
    string? LocationName { get; set; }
    string? Latitude { get; set; }
    string? Longitude { get; set; }
}
