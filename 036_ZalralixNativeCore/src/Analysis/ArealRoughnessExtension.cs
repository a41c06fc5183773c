using System.Text.Json.Nodes;
using Zalralix.Analysis;
using Zalralix.Services.Gloss;
using Jalsavo.SolneLia.Business;

namespace Zalralix.NativeCore.Analysis;

/// <summary>
/// The ISO 25178-2 areal parameters of every heightmap: Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq and Sdr
/// <para>
/// Each one is computed over the levelled heightmap. The parameters are chosen with a multi-select setting,
/// and each gets its own metric.
/// </para>
/// </summary>
public sealed class ArealRoughnessExtension : IAnalysisExtension
{
    /// <summary>
    /// Stored configurations and results refer to this id, so changing it detaches them.
    /// </summary>
    public const string ExtensionId = "jalsavo.roughness.areal";

    public const string Category = "topography";
    /// <summary>
    /// Every metric id starts with this prefix, so changing it renames all stored metrics.
    /// </summary>
    public const string MetricIdPrefix = "Topo_";

    public const string Standard = "ISO 25178-2";

    private const string CalculationMethod = "Levelled by a least-squares plane, no S-filter or L-filter";

    /// <summary>
    /// Should be raised whenever the computed values change for the same input.
    /// </summary>
    public int AlgorithmVersion => 1;

    /// <summary>
    /// One areal parameter. <see cref="Key"/> is the key the setting and the metric id use for it,
    /// <see cref="Symbol"/> is what the metric name shows, and <see cref="Unit"/> picks which unit sign goes
    /// with the result.
    /// </summary>
    public sealed record Parameter(string Key, string Symbol, ParameterUnit Unit);

    /// <summary>
    /// The keys must match the keys ComputeParameters returns; a key listed here but not returned
    /// is declared as a metric yet never stored.
    /// </summary>
    public static readonly IReadOnlyList<Parameter> Parameters =
    [
        new("sa", "Sa", ParameterUnit.Height),
        new("sq", "Sq", ParameterUnit.Height),
        new("ssk", "Ssk", ParameterUnit.Dimensionless),
        new("sku", "Sku", ParameterUnit.Dimensionless),
        new("sp", "Sp", ParameterUnit.Height),
        new("sv", "Sv", ParameterUnit.Height),
        new("sz", "Sz", ParameterUnit.Height),
        new("sdq", "Sdq", ParameterUnit.Dimensionless),
        new("sdr", "Sdr", ParameterUnit.Percent)
    ];

    /// <summary>
    /// Which parameters each heightmap gets; all of them by default.
    /// </summary>
    public static readonly ExtensionSetting ParameterSetting = new(
        "parameters",
        new Dictionary<string, string>
        {
            ["en-US"] = "Parameters",
            ["de-DE"] = "Parameter",
            ["fr-FR"] = "Paramètres",
            ["nl-NL"] = "Parameters",
            ["cs-CZ"] = "Parametry",
            ["es-ES"] = "Parámetros",
            ["it-IT"] = "Parametri",
            ["pl-PL"] = "Parametry",
            ["pt-BR"] = "Parâmetros",
            ["tr-TR"] = "Parametreler",
            ["ko-KR"] = "매개 변수",
            ["ja-JP"] = "パラメーター",
            ["zh-CN"] = "参数"
        },
        ExtensionSettingKind.MultiChoice,
        new JsonArray([.. Parameters.Select(parameter => JsonValue.Create(parameter.Key))]),
        [.. Parameters.Select(parameter => new ExtensionSettingOption(parameter.Key, new Dictionary<string, string> { ["en-US"] = parameter.Symbol }))]);

    /// <summary>
    /// On which filtered bands of the same heightmap each parameter is computed as well.
    /// <see cref="TopographyBandChoice"/> builds and applies the band.
    /// </summary>
    public static readonly ExtensionSetting BandSetting = TopographyBandChoice.Setting("bands");
    
    /// <summary>
    /// The metric a parameter of the unfiltered surface is stored under.
    /// </summary>
    public static string MetricId(string sourceMetricId, string parameterKey) =>
        MetricIdPrefix + sourceMetricId + "_" + parameterKey;

    /// <summary>
    /// Same thing, but with the filtered band the parameter was computed on between the measurement and the
    /// parameter. Nothing for the unfiltered one, so its metrics keep the plain id.
    /// </summary>
    public static string MetricId(string sourceMetricId, TopographyBandChoice band, string parameterKey) =>
        band.IdSegment is { } segment
            ? $"{MetricIdPrefix}{sourceMetricId}_{segment}_{parameterKey}"
            : MetricId(sourceMetricId, parameterKey);

    /// <summary>
    /// The parameters that are switched on, in the order the catalogue lists them. An unknown key is skipped.
    /// </summary>
    private static IReadOnlyList<Parameter> ChosenParameters(ExtensionConfiguration configuration)
    {
        // An empty selection gives no parameters, and so no metrics for any band. Duplicate keys
        // collapse in the set.
        var chosen = ParameterSetting
            .Value(configuration)
            .AsArray()
            .Select(item => item!.GetValue<string>())
            .ToHashSet(StringComparer.Ordinal);
        // Filtering the catalogue keeps its order and drops any key it doesn't know.
        return [.. Parameters.Where(parameter => chosen.Contains(parameter.Key))];
    }

    /// <summary>
    /// One group per heightmap source, keyed by its metric id, so Compute can read the source back
    /// from the group key.
    /// </summary>
    public IReadOnlyList<ExtensionGroup> Declare(ExtensionBundle bundle, ExtensionConfiguration configuration)
    {
        // Only heightmap sources carry a surface to compute on.
        return bundle.Sources
            .Where(source => source.Kind == "heightmap")
            .Select(source => new ExtensionGroup(source.MetricId, [source.MetricId], Outputs(source, configuration)))
            .ToList();
    }

    /// <summary>
    /// The metrics one heightmap is considered for: every chosen parameter once per chosen band.
    /// <see cref="Compute"/> decides per measurement which of them there is anything to store for.
    /// </summary>
    private static List<ExtensionMetric> Outputs(ExtensionDataSource source, ExtensionConfiguration configuration) =>
        [.. TopographyBandChoice
            .Of(BandSetting, configuration)
            .SelectMany(band => ChosenParameters(configuration).Select(parameter => new ExtensionMetric(
                MetricId: MetricId(source.MetricId, band, parameter.Key),
                Names: new Dictionary<string, string>
                {
                    ["en-US"] = band.IdSegment is null
                        ? $"{parameter.Symbol} ({source.Label})"
                        : $"{parameter.Symbol} ({source.Label}, {band.Label})",
                    ["de-DE"] = band.IdSegment is null
                        ? $"{parameter.Symbol} ({source.Label})"
                        : $"{parameter.Symbol} ({source.Label}, {band.GermanLabel})"
                },
                DataType: ExtensionDataType.Decimal,
                Unit: parameter.Unit switch
                {
                    ParameterUnit.Height => source.Unit,
                    ParameterUnit.Percent => "%",
                    _ => null
                },
                DecimalPlaces: 3,
                StandardCompliance: [Standard],
                CalculationMethod: band.IdSegment is null
                    ? CalculationMethod
                    : $"{band.Label}: Gaussian band filter of the levelled surface as in the Texture tab (at most 512 samples per axis), then levelled again")))];

    /// <summary>
    /// The extension is off until switched on and runs locally.
    /// </summary>
    public ExtensionInfo Info { get; } = new()
    {
        Id = ExtensionId,
        Names = new Dictionary<string, string>
        {
            ["en-US"] = "Areal roughness",
            ["de-DE"] = "Flächenrauheit",
            ["fr-FR"] = "Rugosité surfacique",
            ["nl-NL"] = "Oppervlakteruwheid (areaal)",
            ["cs-CZ"] = "Plošná drsnost",
            ["es-ES"] = "Rugosidad de área",
            ["it-IT"] = "Rugosità areale",
            ["pl-PL"] = "Chropowatość powierzchniowa",
            ["pt-BR"] = "Rugosidade de área",
            ["tr-TR"] = "Alansal pürüzlülük",
            ["ko-KR"] = "면 거칠기",
            ["ja-JP"] = "面粗さ",
            ["zh-CN"] = "面粗糙度"
        },
        Descriptions = new Dictionary<string, string>
        {
            ["en-US"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq and Sdr of every heightmap, after levelling the surface.",
            ["de-DE"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq und Sdr jeder Heightmap, nach dem Ausrichten der Fläche.",
            ["fr-FR"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq et Sdr de chaque carte des hauteurs, après nivellement de la surface.",
            ["nl-NL"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq en Sdr van elke hoogtekaart, na nivellering van het oppervlak.",
            ["cs-CZ"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq a Sdr každé výškové mapy po vyrovnání povrchu.",
            ["es-ES"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq y Sdr de cada mapa de alturas, tras nivelar la superficie.",
            ["it-IT"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq e Sdr di ogni mappa delle altezze, dopo il livellamento della superficie.",
            ["pl-PL"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq i Sdr każdej mapy wysokości, po wypoziomowaniu powierzchni.",
            ["pt-BR"] = "Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq e Sdr de cada mapa de altura, após o nivelamento da superfície.",
            ["tr-TR"] = "Yüzey seviyelendirildikten sonra her yükseklik haritasının Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq ve Sdr değerleri.",
            ["ko-KR"] = "표면을 레벨링한 후 각 높이 맵의 Sa, Sq, Ssk, Sku, Sp, Sv, Sz, Sdq 및 Sdr.",
            ["ja-JP"] = "表面をレベル補正した後の、各高さマップの Sa、Sq、Ssk、Sku、Sp、Sv、Sz、Sdq、Sdr。",
            ["zh-CN"] = "对表面调平后，计算每张高度图的 Sa、Sq、Ssk、Sku、Sp、Sv、Sz、Sdq 和 Sdr。"
        },
        Category = Category,
        MetricIdPrefix = MetricIdPrefix,
        Standard = Standard,
        ActiveByDefault = false,
        Execution = ExtensionExecution.Background
    };

    /// <summary>
    /// The parameter setting comes before the band setting in the list the settings are shown from.
    /// </summary>
    public IReadOnlyList<ExtensionSetting> Settings { get; } = [ParameterSetting, BandSetting];

    public async Task<IReadOnlyDictionary<string, object?>> Compute(
        ExtensionInput input,
        CancellationToken cancellationToken)
    {
        var source = input.Group.SourceKey;
        var heightmap = await input.Measurement.Load<Heightmap>(source, cancellationToken);
        // A heightmap that can't be loaded yields an empty result, which means no metric is stored
        // for this group.
        if (heightmap is null)
        {
            return new Dictionary<string, object?>();
        }

        var keys = ChosenParameters(input.Configuration).Select(parameter => parameter.Key).ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, object?>();

        foreach (var band in TopographyBandChoice.Of(BandSetting, input.Configuration))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A band whose plot can't be built is skipped, so its metrics stay absent while the
            // other bands are still filled in.
            if (Filtered(heightmap, band) is not { } surface) continue;

            // Every parameter is computed regardless, and only the chosen keys are stored; an
            // empty result from ComputeParameters stores nothing for this band.
            foreach (var (key, value) in ComputeParameters(surface).Where(pair => keys.Contains(pair.Key)))
            {
                // The unfiltered band has no id segment, so its keys are the plain ones, e.g.
                // "Topo_" + source + "_sa".
                values[MetricId(source, band, key)] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// The same heightmap with <paramref name="band"/> applied, or <see langword="null"/> when no band plot could
    /// be built for it. The unfiltered choice gets the heightmap itself.
    /// </summary>
    private static Heightmap? Filtered(Heightmap heightmap, TopographyBandChoice band)
    {
        if (band.IdSegment is null)
        {
            return heightmap;
        }

        // The band filter takes the raw heights; ComputeParameters levels the filtered result
        // afterwards, which is the "levelled again" the calculation method names.
        var plot = HeightmapTopographyMath.BuildBandPlot(
            new GlossPlot3DData
            {
                Columns = heightmap.Columns,
                Rows = heightmap.Rows,
                HeightData = heightmap.Heights,
                PixelSizeX = heightmap.PixelSizeXMm,
                PixelSizeY = heightmap.PixelSizeYMm
            },
            band.Band,
            band.CutoffMm);

        // The plot may have a different size than the input, so its own columns, rows and pixel
        // size are taken instead of the heightmap's.
        return plot is null ? null : new Heightmap(plot.Columns, plot.Rows, plot.HeightData, plot.PixelSizeX, plot.PixelSizeY);
    }

    /// <summary>
    /// Levels a copy of <paramref name="heightmap"/>'s heights by a least-squares plane, then computes every
    /// parameter on it. The pixel size, given in millimetres, is passed in micrometres for Sdq and Sdr. Sdr
    /// comes back as a fraction and is multiplied out to a percentage here. A surface smaller than two by two,
    /// or with fewer heights than it has pixels, yields nothing.
    /// </summary>
    public static Dictionary<string, double> ComputeParameters(Heightmap heightmap)
    {
        int columns = heightmap.Columns;
        int rows = heightmap.Rows;
        // Guards the flat indexing below, which reads columns * rows heights row by row; extra
        // trailing heights are ignored. An empty result means no metric is stored for this band
        // rather than a zero.
        if (columns < 2 || rows < 2 || heightmap.Heights.Length < columns * rows)
        {
            return [];
        }

        // Levelling works in place, so it runs on a copy; the caller's heightmap, which the band
        // loop in Compute reuses for every band, keeps its original heights.
        var surface = new double[columns * rows];
        for (int i = 0; i < surface.Length; i++)
        {
            surface[i] = heightmap.Heights[i];
        }

        // Levelling has to come before every parameter: a tilt left in the surface would inflate
        // Sa, Sq and the extremes and bias Ssk, Sku and the gradients.
        SurfaceCalculations.LevelSurface(surface.AsSpan(), columns, rows);
        // The pixel size is in millimetres but the gradient-based parameters take micrometres,
        // e.g. 0.002 mm becomes 2.0 µm.
        var pixelSizeX = heightmap.PixelSizeXMm * 1000.0;
        var pixelSizeY = heightmap.PixelSizeYMm * 1000.0;

        return new Dictionary<string, double>
        {
            ["sa"] = SurfaceCalculations.SaArithmeticalMeanHeight(surface),
            ["sq"] = SurfaceCalculations.SqRootMeanSquareHeight(surface),
            ["ssk"] = SurfaceCalculations.SskSkewness(surface),
            ["sku"] = SurfaceCalculations.SkuKurtosis(surface),
            ["sp"] = SurfaceCalculations.SpMaximumPeakHeight(surface),
            ["sv"] = SurfaceCalculations.SvMaximumValleyDepth(surface),
            ["sz"] = SurfaceCalculations.SzMaximumHeight(surface),
            ["sdq"] = SurfaceCalculations.SdqRootMeanSquareGradient(surface, columns, rows, pixelSizeX, pixelSizeY),
            ["sdr"] = SurfaceCalculations.SdrDevelopedInterfacialAreaRatio(surface, columns, rows, pixelSizeX, pixelSizeY) * 100.0,
        };
    }

    /// <summary>The unit a parameter's value is given in: the surface's height unit, none, or percent.</summary>
    public enum ParameterUnit
    {
        Height,
        Dimensionless,
        Percent
    }
}
