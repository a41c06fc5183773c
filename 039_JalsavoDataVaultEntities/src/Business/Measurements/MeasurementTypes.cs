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
    Array = 0x06,

    // Kinds the device drivers, importers and views write and read by name.
    Value = 0x07,
    Number = 0x08,
    Integer = 0x09,
    Text = 0x0A,
    Metric = 0x0B,
    Reading = 0x0C,
    Simple = 0x0D,
    Data = 0x0E,
    SingleMeasurement = 0x0F,
    StandardMeasurement = 0x10,
    SingleGRCImport = 0x11,
    Measurement = 0x12,
    CombinedMeasurement = 0x13,
    Multiple = 0x14,
    Complex = 0x15,
    Component = 0x16,
    Container = 0x17,
    Group = 0x18,
    Joined = 0x19,
    Hierarchy = 0x1A,
    Folder = 0x1B,
    Task = 0x1C,
    Custom = 0x1D,
    Metadata = 0x1E,
    Informational = 0x1F,
    Curve = 0x20,
    Image = 0x21,
    ImageFile = 0x22,
    Video = 0x23,
    StepFile = 0x24,
    BinaryFile = 0x25,
    FileArray = 0x26,
    FileSeries = 0x27,
    Empty = 0x28,
    None = 0x29,
    Undefined = 0x2A,
    Initial = 0x2B
}
