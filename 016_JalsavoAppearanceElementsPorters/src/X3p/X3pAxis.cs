namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;

/// <summary>
/// One spatial axis as it was written: Absolute, carrying its own storage type, or
/// Incremental, which carries no type.
/// </summary>
public sealed record X3pAxis(
    bool Absolute,
    X3pDataType? DataType = null,
    double? Increment = null,
    double Offset = 0)
{
    /// <summary>An Incremental axis never carries a type.</summary>
    public static X3pAxis Incremental(double increment, double offset = 0) =>
        new(Absolute: false, Increment: increment, Offset: offset);

    /// <summary>An Absolute axis names its own storage type and carries an optional scale beside it.</summary>
    public static X3pAxis AbsoluteAxis(X3pDataType dataType, double? increment = null, double offset = 0) =>
        new(Absolute: true, DataType: dataType, Increment: increment, Offset: offset);
}
