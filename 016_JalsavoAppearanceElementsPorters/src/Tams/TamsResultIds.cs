/*
 * Turns measurement result field names and map types into string result ids. ForResult picks an id
 * from the algorithm number and the field name, building band ids or GM ids from the private
 * arrays and falling back to the Common table. ForMap chooses a map id from the surface data type,
 * or from the file name when the type is not recognised. AllIds lazily lists every id these
 * methods and the public constants can produce, including repeats where Common maps several keys
 * to one id.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.Tams;

using Jalsavo.AppearanceElements.Porters.Devices.Res;

public static class TamsResultIds
{
    public const string Serial = "Str0001";
    public const string Date = "DT0001";
    public const string ProjectSerial = "Str0002";
    public const string Ucid = "Str0003";

    public const string Surface = "RT_SURFACE";
    public const string Algorithm = "RT_ALGORITHM";
    public const string MeasurementId = "RT_MEAS_ID";
    public const string SdWarning = "RT_SD_WARNING";
    public const string InstrumentOrientation = "RT_INSTRUMENT_ORIENTATION";
    public const string SurfaceOrientation = "RT_SURFACE_ORIENTATION";
    public const string RoiXStart = "RT_ROI_X_START";
    public const string RoiYStart = "RT_ROI_Y_START";
    public const string RoiXEnd = "RT_ROI_X_END";
    public const string RoiYEnd = "RT_ROI_Y_END";

    public const string Altitude = "RES_ALTITUDE";
    public const string SlopeX = "RES_SLOPE_X";
    public const string SlopeY = "RES_SLOPE_Y";
    public const string CurvatureX = "RES_CURVATURE_X";
    public const string CurvatureY = "RES_CURVATURE_Y";
    public const string CurvatureXY = "RES_CURVATURE_XY";
    public const string AltitudeFiltered = "RES_ALTITUDE_FILTERED";
    public const string Map = "RES_MAP";

    public const string SurfaceName = "RES_SURFACE_NAME";
    public const string DataType = "RES_DATA_TYPE";
    public const string HeaderVersion = "RES_HEADER_VERSION";
    public const string PixelSizeX = "RES_PIXEL_SIZE_X";
    public const string PixelSizeY = "RES_PIXEL_SIZE_Y";
    public const string Columns = "RES_COLUMNS";
    public const string Lines = "RES_LINES";
    public const string Finesse = "RES_FINESSE";

    /// <summary>
    /// Each pair holds a unit id and its value id, and AllIds yields them in that order.
    /// </summary>
    public static readonly (string Unit, string Value)[] Fields =
    [
        ("Str0004", "Str0005"),
        ("Str0006", "Str0007"),
        ("Str0034", "Str0035"),
        ("Str0036", "Str0037"),
        ("Str0038", "Str0039"),
        ("Str0040", "Str0041"),
        ("Str0042", "Str0043"),
        ("Str0044", "Str0045"),
        ("Str0046", "Str0047"),
        ("Str0048", "Str0049"),
        ("Str0050", "Str0051"),
        ("Str0052", "Str0053"),
        ("Str0054", "Str0055"),
        ("Str0056", "Str0057"),
        ("Str0058", "Str0059")
    ];

    /// <summary>
    /// These are the two ids that Common gives to band_1_filter_type and band_2_filter_type.
    /// </summary>
    public static bool IsFilterType(string id) => id is "RT_B1_FILTER" or "RT_B2_FILTER";

    /// <summary>
    /// The field is only split into band or GM parts for the matching algorithms; any other case
    /// looks the field up in Common and returns null if it is not there. For example,
    /// ClearCoatTexture with "lw" gives "RT_T_LW", and "overall" gives "RT_T". DullGmStandard with
    /// "rax_band_b" splits at the first underscore into "rax" (case ignored) and "band_b" (exact
    /// match), giving "RT_GM_RAX_B". A null algorithm, or a number that is not a named enum value,
    /// goes straight to Common.
    /// </summary>
    public static string? ForResult(int? algorithm, string field) =>
        algorithm.HasValue
            ? (ResAlgorithm)algorithm.GetValueOrDefault() switch
            {
                ResAlgorithm.ClearCoatCurvature or ResAlgorithm.DullCurvature when Bands.Contains(field) => BandId("RT_K", field),
                ResAlgorithm.ClearCoatTexture or ResAlgorithm.DullTexture when Bands.Contains(field) => BandId("RT_T", field),
                ResAlgorithm.DullGmStandard when field.IndexOf('_') is > 0 and var index && GmFigures.Contains(field[..index], StringComparer.OrdinalIgnoreCase) && GmBands.Contains(field[(index + 1)..]) => "RT_GM_" + field[..index].ToUpperInvariant() + "_" + GmBandId(field[(index + 1)..]),
                _ => Common.GetValueOrDefault(field)
            }
            : Common.GetValueOrDefault(field);

    /// <summary>
    /// Ids come in this order: Common values, curvature and texture band ids, GM ids, the named
    /// constants, then the Fields pairs. Because Common has shared values, callers who need unique
    /// ids must remove the repeats themselves.
    /// </summary>
    public static IEnumerable<string> AllIds()
    {
        foreach (var value in Common.Values)
        {
            yield return value;
        }

        foreach (var band in Bands)
        {
            yield return BandId("RT_K", band);
            yield return BandId("RT_T", band);
        }

        foreach (var figure in GmFigures)
        {
            foreach (var band in GmBands)
            {
                yield return "RT_GM_" + figure.ToUpperInvariant() + "_" + GmBandId(band);
            }
        }

        // The named constants are listed here by hand, so a new constant only appears in AllIds
        // once it is added to this array.
        string[] names =
        [
            Serial,
            Date,
            ProjectSerial,
            Ucid,
            Surface,
            Algorithm,
            MeasurementId,
            SdWarning,
            InstrumentOrientation,
            SurfaceOrientation,
            RoiXStart,
            RoiYStart,
            RoiXEnd,
            RoiYEnd,
            Altitude,
            SlopeX,
            SlopeY,
            CurvatureX,
            CurvatureY,
            CurvatureXY,
            AltitudeFiltered,
            Map,
            SurfaceName,
            DataType,
            HeaderVersion,
            PixelSizeX,
            PixelSizeY,
            Columns,
            Lines,
            Finesse
        ];

        foreach (var name in names)
        {
            yield return name;
        }

        foreach (var field in Fields)
        {
            yield return field.Unit;
            yield return field.Value;
        }
    }

    /// <summary>
    /// Both inputs are reduced to lowercase letters and digits before matching. The surface type
    /// wins when it is recognised, except that an altitude type with the file name "altbfond" gives
    /// the filtered altitude id. For example, "Slope X" gives SlopeX. With type "" and file
    /// "CUR-XY.res", the file name "curxy" gives CurvatureXY. A null file name counts as empty, and
    /// anything unmatched gives Map.
    /// </summary>
    public static string ForMap(string surfaceDataType, string fileName)
    {
        var type = Normalise(surfaceDataType);
        var name = Normalise(Path.GetFileNameWithoutExtension(fileName ?? ""));
        return type switch
        {
            "altitude" when name == "altbfond" => AltitudeFiltered,
            "altitude" => Altitude,
            "slopex" => SlopeX,
            "slopey" => SlopeY,
            "curvaturex" => CurvatureX,
            "curvaturey" => CurvatureY,
            "curvaturexy" => CurvatureXY,
            _ => name switch
            {
                "alt" or "altitude" => Altitude,
                "altbfond" => AltitudeFiltered,
                "slox" or "slopex" => SlopeX,
                "sloy" or "slopey" => SlopeY,
                "curx" or "curvaturex" => CurvatureX,
                "cury" or "curvaturey" => CurvatureY,
                "curxy" or "curvaturexy" => CurvatureXY,
                _ => Map
            }
        };
    }

    /// <summary>
    /// "overall" gives the bare prefix, such as "RT_K"; any other band adds its uppercase name,
    /// such as "RT_K_SW".
    /// </summary>
    private static string BandId(string prefix, string band) => band == "overall" ? prefix : prefix + "_" + band.ToUpperInvariant();

    /// <summary>
    /// Only band_b and band_c are shortened to a single letter; the others are uppercased whole,
    /// such as "peel" to "PEEL".
    /// </summary>
    private static string GmBandId(string band) => band switch
    {
        "band_b" => "B",
        "band_c" => "C",
        _ => band.ToUpperInvariant()
    };

    /// <summary>
    /// For example, "Curvature_XY" becomes "curvaturexy".
    /// </summary>
    private static string Normalise(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Keys are compared ordinally and case-sensitively, so "Sa_A" matches but "sa_a" does not.
    /// Some ids are shared: "waviness" and "w" both give Flt0004, and "ora" and "ORaX" both give
    /// Flt0035.
    /// </summary>
    private static readonly Dictionary<string, string> Common = new(StringComparer.Ordinal)
    {
        ["contrast"] = "Flt0001",
        ["sharpness"] = "Flt0002",
        ["sharpnessq"] = "Flt0003",
        ["waviness"] = "Flt0004",
        ["dimension"] = "Flt0005",
        ["quality"] = "Flt0006",
        ["harmony"] = "Flt0007",
        ["SD_contrast"] = "Flt0008",
        ["SD_sharpness"] = "Flt0009",
        ["SD_sharpnessq"] = "Flt0010",
        ["SD_waviness"] = "Flt0011",
        ["SD_dimension"] = "Flt0012",
        ["H_val_OK_delta_S_detected"] = "Flt0013",
        ["C_ref"] = "Flt0014",
        ["S_ref"] = "Flt0015",
        ["Sq_ref"] = "Flt0016",
        ["ora"] = "Flt0035",
        ["orq"] = "Flt0036",
        ["w"] = "Flt0004",
        ["hw"] = "Flt0021",
        ["vw"] = "Flt0022",
        ["ORaX"] = "Flt0035",
        ["ORqX"] = "Flt0036",
        ["ORaY"] = "RT_ORA_Y",
        ["ORqY"] = "RT_ORQ_Y",
        ["OSa"] = "RT_OSA",
        ["ORSM"] = "RT_ORSM",
        ["Sa_A"] = "Flt0049",
        ["Sa_B"] = "Flt0053",
        ["Sa_C"] = "Flt0057",
        ["Sa_D"] = "Flt0061",
        ["Sa_E"] = "Flt0065",
        ["Sa_LW"] = "Flt0069",
        ["Sa_SW"] = "Flt0073",
        ["band_1_sa"] = "Flt0077",
        ["band_1_rax"] = "Flt0078",
        ["band_1_ray"] = "Flt0079",
        ["band_1_rsm"] = "Flt0080",
        ["band_2_sa"] = "Flt0081",
        ["band_2_rax"] = "Flt0082",
        ["band_2_ray"] = "Flt0083",
        ["band_2_rsm"] = "Flt0084",
        ["band_1_filter_type"] = "RT_B1_FILTER",
        ["band_2_filter_type"] = "RT_B2_FILTER",
        ["band_1_low_lim"] = "RT_B1_LOW",
        ["band_1_high_lim"] = "RT_B1_HIGH",
        ["band_2_low_lim"] = "RT_B2_LOW",
        ["band_2_high_lim"] = "RT_B2_HIGH",
        ["COPR"] = "RT_COPR",
        ["wa_0p8"] = "RT_WA_0P8",
        ["wsa1to5"] = "RT_WSA_1_5"
    };

    /// <summary>
    /// Bands are matched case-sensitively in ForResult, so field names must be lowercase.
    /// </summary>
    private static readonly string[] Bands = ["overall", "a", "b", "c", "d", "e", "lw", "sw"];
    /// <summary>
    /// Figures are matched ignoring case and then uppercased in the id.
    /// </summary>
    private static readonly string[] GmFigures = ["sa", "rax", "ray", "rsm"];
    /// <summary>
    /// GM bands must match exactly, including the underscore in band_b and band_c.
    /// </summary>
    private static readonly string[] GmBands = ["app", "peel", "band_b", "band_c", "lw", "sw"];
}
