namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// The types of measurements supported by the platform.
/// </summary>
public enum MeasurementTypes
{
    /// <summary>
    /// Explicit values keep the numbers stable; add new types at the end.
    /// </summary>
    Single = 0x00,
    Composite = 0x01,
    Continuous = 0x02,
    Graph = 0x03,
    File = 0x04,
    FileReference = 0x05,
    Array = 0x06
}
