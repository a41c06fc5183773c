using System.Runtime.CompilerServices;

namespace Jalsavo.AppearanceElements.Porters.Devices.Res;

/// <summary>
/// A Jalsavo ".res" file that stores the contents of gloss/texture maps.
/// </summary>
public sealed record ResFile
{
    /// <summary>
    /// The numeric format of the grid values (including the unit of measurement)
    /// </summary>
    public required ResNumericType NumericType { get; init; }

    /// <summary>
    /// The number of columns in the grid
    /// </summary>
    public required int Columns { get; init; }

    /// <summary>
    /// The number of lines in the grid
    /// </summary>
    public required int Lines { get; init; }

    /// <summary>
    /// Header version (bg11 – header newer version) or 0
    /// </summary>
    public int HeaderVersion { get; init; }

    /// <summary>
    /// Pixel size in the X direction. Negative means invalid (EV_Distance field is valid)
    /// </summary>
    public double PixelSizeX { get; init; }

    /// <summary>
    /// Pixel size in the Y direction. Negative means invalid (EV_Distance field is valid)
    /// </summary>
    public double PixelSizeY { get; init; }

    /// <summary>
    /// 0=unknown scale, 1=compute scale, 2= manual scale
    /// </summary>
    public int ManualScale { get; init; }

    /// <summary>
    /// (float) minimum height. If -1, then there's a compute scale
    /// </summary>
    public int MinValue { get; init; }

    /// <summary>
    /// (float) maximum height. If -1, then there's a compute scale
    /// </summary>
    public int MaxValue { get; init; }

    /// <summary>
    /// DEPRECATED. Scale factor for the extents from the source (EV_Distance -> mm, EV_Angle -> mrad)
    /// </summary>
    public double ConversionFactor { get; init; } = 1.0;

    /// <summary>
    /// Non-zero if the surface is maskable
    /// </summary>
    public int Maskable { get; init; }

    /// <summary>
    /// 0 for white on black, -1 for black on white, else user palette in bgpa
    /// </summary>
    public int PaletteIndex { get; init; }

    /// <summary>
    /// NULL string if not used.  If set then these values are from a defined standard
    /// </summary>
    public string SurfaceDataType { get; init; } = "";

    /// <summary>
    /// The estimated estimated accuracy of the laser scale
    /// </summary>
    public float DataUnit { get; init; }

    /// <summary>
    /// The measurement date and time read from the text portion of the file
    /// </summary>
    public string DateAndTime { get; init; } = "";

    /// <summary>
    /// The measurement date and time read from the text portion of the file as UtcTime offset
    /// </summary>
    public DateTimeOffset? MeasuredAt { get; init; }

    /// <summary>
    /// The name of the surface that these values are from
    /// </summary>
    public string SurfaceName { get; init; } = "";

    /// <summary>
    /// Defines the measurement type that this file originates from
    /// </summary>
    public int MeasurementType { get; init; }

    /// <summary>
    /// The surface type that these values are from
    /// </summary>
    public ResSurfaceType SurfaceType => Enum.IsDefined(typeof(ResSurfaceType), MeasurementType) ? (ResSurfaceType)MeasurementType : ResSurfaceType.None;

    /// <summary>
    /// The algorithm that defines how the surface was calculated (in the case of Distinctness surface types)
    /// </summary>
    public int? Algorithm { get; init; }

    /// <summary>
    /// The results of the analysis that were used to create these results (if one exists)
    /// </summary>
    public IReadOnlyDictionary<string, double> Results { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// The unused portion of the file, used for extensions
    /// </summary>
    public byte[] ResultBlock { get; init; } = [];

    /// <summary>
    /// The finesse (laser resolution and extents: 1 (v. fine) -> 5 (v. course)
    /// </summary>
    public double Finesse { get; init; }

    /// <summary>
    /// The numeric representation of the map:
    /// 0 = Altitude,
    /// 1 = Slope,
    /// 2 = Curvature
    /// </summary>
    public int Representation { get; init; }

    /// <summary>
    /// <para>Map data in the same representation as used by Jalsavo Framework.</para>
    /// <para>Note: this is only valid for files that have empty rows/columns at the end of the file (i.e. not optimised for a particular
    /// laser resolution).</para>
    /// </summary>
    public required double[] Values { get; init; }

    /// <summary>
    /// The number of bytes in the header of the file
    /// </summary>
    public const int HeaderSize = 256;
}
