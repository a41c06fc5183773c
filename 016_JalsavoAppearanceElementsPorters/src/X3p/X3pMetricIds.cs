/*
 * Holds the fixed string identifiers for the components X3pImporter produces, so the importer and
 * its consumers share one spelling for each surface, profile, point, grid and metadata value.
 * AllIds lists them for anything that needs the full set.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;

/// <summary>
/// Component identifiers for X3P import products. Plain measurement
/// components with inline data.
/// </summary>
public static class X3pMetricIds
{
    /// <summary>
    /// These identify the main data: the JSON surface, the profile heights and positions, and the
    /// three point coordinate lists.
    /// </summary>
    public const string Surface = "X3P_SURFACE";
    public const string Profile = "X3P_PROFILE";
    public const string ProfileX = "X3P_PROFILE_X";
    public const string PointsX = "X3P_POINTS_X";
    public const string PointsY = "X3P_POINTS_Y";
    public const string PointsZ = "X3P_POINTS_Z";

    /// <summary>
    /// Date and Serial follow a different naming scheme from the X3P_ prefixed identifiers around
    /// them.
    /// </summary>
    public const string Date = "DT0001";

    public const string Serial = "Str0001";

    public const string FeatureType = "X3P_FEATURE_TYPE";
    public const string Manufacturer = "X3P_MANUFACTURER";
    public const string Model = "X3P_MODEL";
    public const string Version = "X3P_VERSION";
    public const string Creator = "X3P_CREATOR";
    public const string CalibrationDate = "X3P_CALIBRATION_DATE";
    public const string ProbingType = "X3P_PROBING_TYPE";
    public const string ProbingIdentification = "X3P_PROBING_ID";
    public const string Comment = "X3P_COMMENT";
    /// <summary>
    /// These grid facts hold the pixel sizes in millimetres and the counts of columns, rows and
    /// layers, with layers present only when above one.
    /// </summary>
    public const string PixelSizeX = "X3P_PIXEL_SIZE_X";
    public const string PixelSizeY = "X3P_PIXEL_SIZE_Y";
    public const string Columns = "X3P_COLUMNS";
    public const string Rows = "X3P_ROWS";
    public const string Layers = "X3P_LAYERS";
    public const string PointCount = "X3P_POINT_COUNT";
    public const string InvalidPoints = "X3P_INVALID_POINTS";
    public const string ZDataType = "X3P_Z_DATA_TYPE";
    public const string Rotation = "X3P_ROTATION";
    public const string ChecksumOk = "X3P_CHECKSUM_OK";
    public const string VendorSpecificId = "X3P_VENDOR_ID";

    /// <summary>
    /// Lazily yields each of the 28 constants once, in declaration order; a new constant must also
    /// be added here, or AllIds will not report it.
    /// </summary>
    public static IEnumerable<string> AllIds()
    {
        yield return Surface;
        yield return Profile;
        yield return ProfileX;
        yield return PointsX;
        yield return PointsY;
        yield return PointsZ;
        yield return Date;
        yield return Serial;
        yield return FeatureType;
        yield return Manufacturer;
        yield return Model;
        yield return Version;
        yield return Creator;
        yield return CalibrationDate;
        yield return ProbingType;
        yield return ProbingIdentification;
        yield return Comment;
        yield return PixelSizeX;
        yield return PixelSizeY;
        yield return Columns;
        yield return Rows;
        yield return Layers;
        yield return PointCount;
        yield return InvalidPoints;
        yield return ZDataType;
        yield return Rotation;
        yield return ChecksumOk;
        yield return VendorSpecificId;
    }
}
