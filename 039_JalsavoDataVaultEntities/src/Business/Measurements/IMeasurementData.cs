/*
 * Holds a measurement's value along with a class type name and version.
 */
namespace Jalsavo.DataVault.Entities.Business.Measurements;

public interface IMeasurementData
{
    string ClassType { get; }
    int Version { get; }
    object? Value { get; set; }
}
