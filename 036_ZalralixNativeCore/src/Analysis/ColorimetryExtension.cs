/*
 * Turns each spectrum family of a measurement into CIELAB values, and optionally CAM16 appearance
 * values, under every viewing condition chosen in the configuration. Declare builds one output
 * group per condition and family, and packs the condition label, the spectrum ids and the CAM16
 * preset id into the group's source key as "label|ids|preset". Compute splits that key again, so
 * both methods must keep the same layout. Compute uses plausible instrument L*a*b* columns when it
 * finds them; otherwise it loads the first available spectrum and integrates it through a cached
 * engine. Engines and CAM16 models are cached per instance in concurrent dictionaries that every
 * Compute call shares, and Result matches each value to its output by the text after the last
 * underscore of the metric id.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

using Zalralix.Analysis;
using Zalralix.Services;
using Zalralix.Services.Analysis;

using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.NativeCore.Analysis;

/// <summary>
/// Calculates L*, a*, b*, C* and h for each spectrum in the table, under each viewing condition
/// chosen for it (CIE 015:2018). When a CAM16 preset is chosen, it also calculates CAM16
/// lightness, colourfulness and hue, with the CAM16-UCS coordinates.
///
/// If the instrument already reported plausible L*a*b* values under a condition, those values
/// are used. Otherwise they are calculated from the reflectance spectrum with ISO/CIE 11664-4.
/// </summary>
public sealed partial class ColorimetryExtension : IAnalysisExtension
{
    /// <summary>
    /// Key is both the last segment of each output metric id and the key Result looks up in the
    /// value dictionary. It must therefore match LabValues and must not contain an underscore.
    /// English starts the en-US label.
    /// </summary>
    private static readonly (string Key, string English, string? Unit)[] LabOutputs =
    [
        ("L", "L*", null),
        ("A", "a*", null),
        ("B", "b*", null),
        ("C", "C*", null),
        ("H", "h", "°")
    ];

    /// <summary>
    /// Same layout as LabOutputs. These keys match the entries Compute writes from the CAM16
    /// appearance, and they are declared only when a preset is configured and spectrum families
    /// exist.
    /// </summary>
    private static readonly (string Key, string English, string? Unit)[] Cam16Outputs =
    [
        ("CamJ", "J", null),
        ("CamM", "M", null),
        ("CamH", "h CAM16", "°"),
        ("UcsJ", "J′", null),
        ("UcsA", "a′", null),
        ("UcsB", "b′", null)
    ];

    /// <summary>
    /// Integration engines keyed by condition label, comma-joined wavelength axis and the
    /// illuminant's spectral data, so spectra on different axes get separate engines. A null value
    /// records that the engine could not be built, and it is reused, so a failing axis is not
    /// retried.
    /// </summary>
    private readonly ConcurrentDictionary<(string Conditions, string Axis, Spd Key), SpectralColorimetry?> _engines = new();
    /// <summary>
    /// CAM16 models keyed by engine instance and preset id. Because the engine is part of the key,
    /// each cached engine gets its own model adapted to its white.
    /// </summary>
    private readonly ConcurrentDictionary<(SpectralColorimetry Engine, string Preset), Cam16?> _appearance = new();

    public ExtensionInfo Info { get; } = new()
    {
        Id = ExtensionId,
        Names = new Dictionary<string, string>
        {
            ["en-US"] = "Colorimetry",
            ["de-DE"] = "Farbmetrik",
            ["fr-FR"] = "Colorimétrie",
            ["nl-NL"] = "Colorimetrie",
            ["cs-CZ"] = "Kolorimetrie",
            ["es-ES"] = "Colorimetría",
            ["it-IT"] = "Colorimetria",
            ["pl-PL"] = "Kolorymetria",
            ["pt-BR"] = "Colorimetria",
            ["tr-TR"] = "Kolorimetri",
            ["ko-KR"] = "색 측정",
            ["ja-JP"] = "測色",
            ["zh-CN"] = "色度"
        },
        Descriptions = new Dictionary<string, string>
        {
            ["en-US"] = "L*, a*, b*, C* and h of every spectrum under the illuminants and observers chosen for the table (CIE 015:2018, including the LED illuminants), and on request CAM16 lightness, colourfulness and hue with CAM16-UCS coordinates.",
            ["de-DE"] = "L*, a*, b*, C* und h jedes Spektrums unter den für die Tabelle gewählten Lichtarten und Beobachtern (CIE 015:2018, einschließlich der LED-Lichtarten), auf Wunsch CAM16-Helligkeit, -Buntheit und -Bunttonwinkel mit CAM16-UCS-Koordinaten.",
            ["fr-FR"] = "L*, a*, b*, C* et h de chaque spectre sous les illuminants et observateurs choisis pour le tableau (CIE 015:2018, y compris les illuminants LED) et, sur demande, la clarté, la vivacité et la teinte CAM16 avec les coordonnées CAM16-UCS.",
            ["nl-NL"] = "L*, a*, b*, C* en h van elk spectrum onder de lichtsoorten en waarnemers die voor de tabel zijn gekozen (CIE 015:2018, inclusief de LED-lichtsoorten), en op verzoek CAM16-lichtheid, -kleurrijkheid en -kleurtoon met CAM16-UCS-coördinaten.",
            ["cs-CZ"] = "L*, a*, b*, C* a h každého spektra pro osvětlení a pozorovatele zvolené pro tabulku (CIE 015:2018, včetně osvětlení LED) a na požádání světlost, barevnost a odstín CAM16 se souřadnicemi CAM16-UCS.",
            ["es-ES"] = "L*, a*, b*, C* y h de cada espectro con los iluminantes y observadores elegidos para la tabla (CIE 015:2018, incluidos los iluminantes LED) y, si se solicita, claridad, colorido y tono CAM16 con coordenadas CAM16-UCS.",
            ["it-IT"] = "L*, a*, b*, C* e h di ogni spettro con gli illuminanti e gli osservatori scelti per la tabella (CIE 015:2018, inclusi gli illuminanti LED) e, su richiesta, chiarezza, pienezza cromatica e tinta CAM16 con le coordinate CAM16-UCS.",
            ["pl-PL"] = "L*, a*, b*, C* i h każdego widma dla iluminantów i obserwatorów wybranych dla tabeli (CIE 015:2018, łącznie z iluminantami LED), a na żądanie jasność, barwność i odcień CAM16 ze współrzędnymi CAM16-UCS.",
            ["pt-BR"] = "L*, a*, b*, C* e h de cada espectro sob os iluminantes e observadores escolhidos para a tabela (CIE 015:2018, incluindo os iluminantes LED) e, se solicitado, luminosidade, colorido e matiz CAM16 com coordenadas CAM16-UCS.",
            ["tr-TR"] = "Tablo için seçilen aydınlatıcılar ve gözlemciler altında her spektrumun L*, a*, b*, C* ve h değerleri (LED aydınlatıcıları dahil CIE 015:2018) ve istenirse CAM16-UCS koordinatlarıyla birlikte CAM16 açıklık, renklilik ve renk tonu.",
            ["ko-KR"] = "테이블에 선택한 광원 및 관찰자 조건(CIE 015:2018, LED 광원 포함)에서 각 스펙트럼의 L*, a*, b*, C* 및 h와, 요청 시 CAM16 명도, 컬러풀니스 및 색상각과 CAM16-UCS 좌표.",
            ["ja-JP"] = "テーブル用に選択したイルミナントと観測者（CIE 015:2018、LED イルミナントを含む）での各スペクトルの L*、a*、b*、C*、h。必要に応じて、CAM16 の明度、カラフルネス、色相と CAM16-UCS 座標も計算します。",
            ["zh-CN"] = "在为表格选择的光源和观察者条件下（CIE 015:2018，包括 LED 光源），计算每条光谱的 L*、a*、b*、C* 和 h；如有需要，还可计算 CAM16 明度、视彩度和色相以及 CAM16-UCS 坐标。"
        },
        Category = Category,
        MetricIdPrefix = MetricIdPrefix,
        Standard = Standard,
        ActiveByDefault = true,
        Execution = ExtensionExecution.OnRead
    };

    public int AlgorithmVersion => 3;

    /// <summary>
    /// A configuration that selects the default viewing conditions.
    /// </summary>
    public string DefaultConfiguration => "{\"conditions\":[\"" + ColourConditions.Default.Label + "\"]}";

    /// <summary>
    /// With no source id the result is prefix + conditions.Key + "_" + key. With source "S" and key
    /// "L" it is prefix + conditions.Key + "_S_L". Result reads the key back after the last
    /// underscore, so both forms resolve to "L".
    /// </summary>
    public static string MetricId(ColourConditions conditions, string sourceMetricId, string key)
        => sourceMetricId is null
            ? MetricIdPrefix + conditions.Key + "_" + key
            : $"{MetricIdPrefix}{conditions.Key}_{sourceMetricId}_{key}";

    /// <summary>
    /// Groups the table's spectrum sources by their metric id without the raster suffix. A group
    /// with one source keeps that source's id and label. A group with several sources joins all
    /// their ids and takes the first source's id, plus its label without the wavelength range.
    /// </summary>
    private static List<(string MetricId, string SourceMetricId, string Label)> SpectrumFamilies(ExtensionBundle bundle)
    {
        // Only sources of kind "spectrum" count. For example, "R_1_2_3" and "R_4_5_6" both group
        // as "R", giving the joined id "R_1_2_3,R_4_5_6" with "R_1_2_3" as the source id, while a
        // lone source keeps its own id in both places.
        var families = bundle.Sources
            .Where(source => source.Kind == "spectrum")
            .GroupBy(source => RasterSuffix().Replace(source.MetricId, ""))
            .Select(family => family.Count() == 1
                ? (family.First().MetricId, family.First().MetricId, family.First().Label)
                : (
                    string.Join(",", family.Select(source => source.MetricId)),
                    family.First().MetricId,
                    RangeLabel().Replace(family.First().Label, "")))
            .ToList();

        return [.. families];
    }

    /// <summary>
    /// The numeric raster suffix at the end of a spectrum source's metric id.
    /// </summary>
    [GeneratedRegex(@"_\d+_\d+_\d+$")]
    private static partial Regex RasterSuffix();

    /// <summary>
    /// The wavelength range in a source's label (<c> (400–700nm)</c>).
    /// </summary>
    [GeneratedRegex(@"\s*\(\d+\s*[–-]\s*\d+\s*nm\)")]
    private static partial Regex RangeLabel();

    public IReadOnlyList<ExtensionGroup> Declare(ExtensionBundle bundle, ExtensionConfiguration configuration)
    {
        var families = SpectrumFamilies(bundle);

        var cam16 = ColourConditionsSettings.ReadCam16(configuration);
        // Ordinal set of the table's metric ids, used to find which instrument L*a*b* columns
        // exist for each condition.
        var metricIds = bundle.Metrics.Select(metric => metric.MetricId).ToHashSet(StringComparer.Ordinal);
        var groups = new List<ExtensionGroup>();

        foreach (var conditions in ColourConditionsSettings.Read(configuration))
        {
            // Measured L*a*b* columns of this condition that are present in the table, flattened
            // and de-duplicated. They become extra inputs of the first group only.
            var columns = MeasuredColour.Columns(metricIds, conditions)
                .SelectMany(set => set.Ids)
                .Distinct()
                .ToList();

            // Without spectrum families but with measured columns, a single placeholder source
            // with empty ids still declares one group, so measured values can pass through. With
            // neither, the condition declares no group.
            var sources = families.Count > 0 ? families : columns.Count > 0 ? [("", "", "")] : [];

            for (var index = 0; index < sources.Count; index++)
            {
                var (spectrumIds, sourceId, name) = sources[index];

                // The first source keeps the bare names. Every other source puts its id in the
                // metric id and its name in the label.
                var sourceKey = index == 0 ? null : sourceId;
                var suffix = index == 0 ? "" : $" ({name})";

                var outputs = LabOutputs
                    .Select(output => new ExtensionMetric(
                        MetricId(conditions, sourceKey, output.Key),
                        new Dictionary<string, string> { ["en-US"] = $"{output.English} {conditions.Label}{suffix}" },
                        ExtensionDataType.Decimal,
                        output.Unit,
                        2,
                        [Standard, "ISO/CIE 11664-4"],
                        CalculationMethod))
                    .ToList();

                // Only the first group carries the Src output, and its id has no source segment.
                // Result fills it with "measured" or "computed".
                if (index == 0)
                {
                    outputs.Add(new ExtensionMetric(
                        MetricId(conditions, null, "Src"),
                        new Dictionary<string, string>
                        {
                            ["en-US"] = $"L*a*b* source {conditions.Label}",
                            ["de-DE"] = $"L*a*b*-Quelle {conditions.Label}"
                        },
                        ExtensionDataType.Text,
                        null,
                        null,
                        null,
                        $"\"measured\": the L*a*b* the instrument reported under {conditions.Label}; \"computed\": computed from the reflectance spectrum"));
                }

                // CAM16 outputs need a spectrum to compute from, so the placeholder source, which
                // only passes measured columns, never declares them.
                if (cam16 is not null && families.Count > 0)
                {
                    // The preset is adapted to a fixed white here only to read its viewing label
                    // for the method text. Compute adapts it to each engine's actual white.
                    var viewing = cam16.For((0, 100, 0)).Label;

                    outputs.AddRange(Cam16Outputs
                        .Select(output => new ExtensionMetric(
                            MetricId(conditions, sourceKey, output.Key),
                            new Dictionary<string, string> { ["en-US"] = $"{output.English} {conditions.Label}{suffix}" },
                            ExtensionDataType.Decimal,
                            output.Unit,
                            2,
                            ["CIE 248:2022", "Li et al. 2017"],
                            $"CAM16 of the XYZ above, white of {conditions.Label}, {viewing} ({cam16.Name})")));
                }

                // The placeholder source has an empty id string, which splits into no inputs.
                var inputIds = spectrumIds.Split(',', StringSplitOptions.RemoveEmptyEntries);

                // The source key must keep the "label|ids|preset" layout that Compute parses, and
                // with no preset the third part is empty. Measured columns are inputs of the first
                // group only, which is also the only group with the Src output.
                groups.Add(new ExtensionGroup(
                    $"{conditions.Label}|{spectrumIds}|{cam16?.Id}",
                    index == 0 ? [.. inputIds, .. columns] : inputIds,
                    outputs));
            }
        }

        return groups;
    }

    /// <summary>
    /// Returns the group's values. If the instrument reported plausible L*a*b*, those are used;
    /// otherwise the values are calculated from the first spectrum that could be loaded.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, object>> Compute(ExtensionInput input, CancellationToken cancellationToken)
    {
        // StringSplitOptions.None keeps empty parts, so an empty spectrum id list or an empty
        // preset stays in its position.
        var parts = input.Group.SourceKey.Split('|', StringSplitOptions.None);

        // The group's key holds three parts: the conditions, the spectrum ids and the CAM16 preset.
        if (parts.Length < 2 || !ColourConditions.TryParse(parts[0], out var conditions))
        {
            return new Dictionary<string, object>();
        }

        // An empty or unknown preset id yields null, and the group's CAM16 outputs are then left
        // out of the result.
        var preset = parts.Length > 2 && parts[2].Length > 0
            ? ColourConditionsSettings.Cam16Presets.FirstOrDefault(entry => entry.Id == parts[2])
            : null;

        // The spectrum ids. Any other input of the group is one of the instrument's L*a*b* columns.
        var replace = parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries);

        // True when any of the group's spectra has data. The MeasuredColour calls below receive
        // this as their last argument.
        var measured = replace.Any(input.Measurement.HasData);
        // Every input that is not a spectrum id is a measured L*a*b* column. For the placeholder
        // group, all inputs land here.
        var measuredCandidates = input.Group.InputMetricIds.Except(replace).ToList();

        // Columns the importer computed are replaced only when this extension returns values.
        // Implausible columns are always replaced.
        var replacing = MeasuredColour.ImportComputed(input.Measurement.GetValue,
            measuredCandidates.Count == 0 ? [] : MeasuredColour.Columns(measuredCandidates, conditions), conditions, measured)?.Ids.ToList() ?? [];

        // Implausible column sets are flattened to ids. They are the only replacement reported
        // when no values can be returned.
        var implausible = MeasuredColour.Implausible(input.Measurement.GetValue,
            measuredCandidates.Count == 0 ? [] : MeasuredColour.Columns(measuredCandidates, conditions), conditions, measured).SelectMany(set => set.Ids).ToList();

        replacing.AddRange(implausible);

        // Find returns the plausible measured L*a*b* together with the columns it came from, or
        // null. When there are no candidates, all three calls receive an empty column list.
        var replaced = MeasuredColour.Find(input.Measurement.GetValue,
            measuredCandidates.Count == 0 ? [] : MeasuredColour.Columns(measuredCandidates, conditions), conditions, measured);

        // Measured values take precedence, so no spectrum is loaded in this case.
        if (replaced is not null)
        {
            var (lab, labColumns) = replaced.Value;

            // The measured columns themselves are listed as replaced, because this extension now
            // returns their values under its own metric ids.
            replacing.AddRange(labColumns.Ids);

            return Result(input.Group, LabValues(lab), "measured", replacing);
        }

        Spectrum? spectrum = null;

        // Spectra are tried in declared order. The first one that loads is used and the rest are
        // ignored, even if they also have data.
        foreach (var spectrumId in replace)
        {
            spectrum = await input.Measurement.Load<Spectrum>(spectrumId, cancellationToken);

            if (spectrum is not null)
            {
                break;
            }
        }

        // With nothing to compute, the importer's computed columns stay and only the implausible
        // ones are reported.
        if (spectrum is null)
        {
            return OnlyReplacing(implausible);
        }

        // The axis string becomes part of the cache key. For example, wavelengths 400, 410 and 420
        // give "400,410,420".
        var axis = string.Join(",", spectrum.Wavelengths);

        // Under concurrent calls for the same key, GetOrAdd may run the factory more than once,
        // but only one result is stored and every caller receives that one.
        var engine = _engines.GetOrAdd((conditions.Label, axis, CieTables.Illuminant(conditions.Illuminant)),
            key =>
            {
                try
                {
                    return SpectralColorimetry.For(spectrum.Wavelengths, conditions, SpectralExtrapolation.NearestValue);
                }
                catch (ArgumentException)
                {
                    // An ArgumentException while building the engine is cached as null. This call
                    // and any later call with the same key then return no values.
                    return null;
                }
            });

        // An engine whose axis does not cover the visible range gives no values, only the
        // implausible replacements.
        if (engine is null || !engine.CoversVisible)
        {
            return OnlyReplacing(implausible);
        }

        var (x, y, z) = engine.Xyz(spectrum.Reflectance);

        // A non-finite Y (NaN or infinity) stops the calculation, so neither L*a*b* nor CAM16
        // values are built.
        if (!double.IsFinite(y))
        {
            return OnlyReplacing(implausible);
        }

        // L*, a*, b*, C* and h relative to the engine's white point.
        var result = LabValues(CieLab.FromXyz(x, y, z, engine.White.X, engine.White.Y, engine.White.Z));

        // The preset's CAM16 model, adapted to the engine's white and cached for each engine.
        if (preset is not null)
        {
            var cam16 = _appearance.GetOrAdd((engine, preset.Id),
                key => new Cam16(preset.For(engine.White)));

            if (cam16 is not null)
            {
                // Appearance uses the same XYZ as the L*a*b* above, so both sets of values refer
                // to the same white.
                var appearance = cam16.Appearance(x, y, z);

                result["CamJ"] = appearance.J;
                result["CamM"] = appearance.M;
                result["CamH"] = appearance.H;
                result["UcsJ"] = appearance.UcsJ;
                result["UcsA"] = appearance.UcsA;
                result["UcsB"] = appearance.UcsB;
            }
        }

        // Here replacing includes the importer-computed columns and the implausible ones. The
        // computed ones are replaced only because values are being returned.
        return Result(input.Group, result, "computed", replacing);
    }

    /// <summary>
    /// Returns no values, only the implausible columns that should be replaced.
    /// </summary>
    private static Dictionary<string, object> OnlyReplacing(List<string> implausible)
        => implausible.Count == 0
            ? []
            : new() { ["@replaces"] = string.Join(",", implausible.Distinct()) };

    /// <summary>
    /// Keys must match LabOutputs so that Result can find each value by its metric id suffix.
    /// </summary>
    private static Dictionary<string, double> LabValues(CieLab lab) => new()
    {
        ["L"] = lab.L,
        ["A"] = lab.A,
        ["B"] = lab.B,
        ["C"] = lab.Chroma,
        ["H"] = lab.HueAngle
    };

    /// <summary>
    /// Builds the map from the group's declared outputs only, so any value without a declared
    /// output is dropped.
    /// </summary>
    private static Dictionary<string, object> Result(ExtensionGroup group, Dictionary<string, double> values, string source, List<string> replaced)
    {
        var result = new Dictionary<string, object>();

        foreach (var output in group.Outputs)
        {
            // Example: "P_K_S_UcsJ" gives "UcsJ". An id with no underscore gives the whole id,
            // because LastIndexOf returns -1.
            var key = output.MetricId[(output.MetricId.LastIndexOf('_') + 1)..];

            if (values.TryGetValue(key, out var value))
            {
                result[output.MetricId] = value;
            }
            else if (key == "Src")
            {
                // The Src output gets the source word instead of a number. Outputs whose key has
                // no value, such as the CAM16 outputs when there is no preset, get no entry.
                result[output.MetricId] = source;
            }
        }

        // "@replaces" holds the comma-joined, de-duplicated ids of the columns this result
        // replaces. It is omitted when there are none.
        if (replaced.Count > 0)
        {
            result["@replaces"] = string.Join(",", replaced.Distinct());
        }

        return result;
    }
}
