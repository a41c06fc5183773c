namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;

/// <summary>
/// Element (data value) type of the X3P matrix.
/// </summary>
public enum X3pDataType
{
    /// <summary>
    /// Declared order gives the values 0 to 3; reordering changes any stored or compared numeric
    /// value.
    /// </summary>
    Int16,
    Int32,
    Float32,
    Float64
}

/// <summary>
/// X3P feature type ("surface", "profile" or "point cloud").
/// </summary>
public enum X3pFeatureType
{
    Surface,
    Profile,
    PointCloud
}
