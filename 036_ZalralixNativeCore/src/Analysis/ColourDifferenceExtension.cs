/*
 * Finds L*a*b* triples among a bundle's metrics and, for each measurement, reports how far that
 * colour lies from the table's active reference. Declare runs first. It asks Triples for every
 * complete L/a/b set and turns each set into an ExtensionGroup whose outputs are the eight metrics
 * listed in Outputs. Compute is then called per group. It reads the three inputs from the
 * reference and from the measurement, and maps every declared output id back to a computed value
 * through the suffix after its last underscore.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Zalralix.Analysis;
using Jalsavo.SolneLia.Business.Colour;
using Colour = Jalsavo.SolneLia.Business.Colour.ColourDifference;

namespace Zalralix.NativeCore.Analysis;

public sealed partial class ColourDifferenceExtension : IAnalysisExtension
{
    /// <summary>
    /// The localized names and descriptions are fixed data. MetricIdPrefix and Category also feed
    /// MetricId, which Declare uses to build output ids.
    /// </summary>
    public ExtensionInfo Info { get; } = new()
    {
        Id = ExtensionId,
        Names = new Dictionary<string, string>
        {
            ["en-US"] = "Colour difference",
            ["de-DE"] = "Farbabstand",
            ["fr-FR"] = "Écart de couleur",
            ["nl-NL"] = "Kleurverschil",
            ["cs-CZ"] = "Barevný rozdíl",
            ["es-ES"] = "Diferencia de color",
            ["it-IT"] = "Differenza di colore",
            ["pl-PL"] = "Różnica barwy",
            ["pt-BR"] = "Diferença de cor",
            ["tr-TR"] = "Renk farkı",
            ["ko-KR"] = "색차",
            ["ja-JP"] = "色差",
            ["zh-CN"] = "色差",
        },
        Descriptions = new Dictionary<string, string>
        {
            ["en-US"] = "ΔE*ab, ΔE00, ΔE CMC and ΔL*, Δa*, Δb*, ΔC*, ΔH* of every L*a*b* against the table's active reference.",
            ["de-DE"] = "ΔE*ab, ΔE00, ΔE CMC sowie ΔL*, Δa*, Δb*, ΔC*, ΔH* jedes L*a*b* gegenüber der aktiven Referenz der Tabelle.",
            ["fr-FR"] = "ΔE*ab, ΔE00, ΔE CMC et ΔL*, Δa*, Δb*, ΔC*, ΔH* de chaque L*a*b* par rapport à la référence active du tableau.",
            ["nl-NL"] = "ΔE*ab, ΔE00, ΔE CMC en ΔL*, Δa*, Δb*, ΔC*, ΔH* van elke L*a*b* ten opzichte van de actieve referentie van de tabel.",
            ["cs-CZ"] = "ΔE*ab, ΔE00, ΔE CMC a ΔL*, Δa*, Δb*, ΔC*, ΔH* každého L*a*b* vůči aktivní referenci tabulky.",
            ["es-ES"] = "ΔE*ab, ΔE00, ΔE CMC y ΔL*, Δa*, Δb*, ΔC*, ΔH* de cada L*a*b* respecto a la referencia activa de la tabla.",
            ["it-IT"] = "ΔE*ab, ΔE00, ΔE CMC e ΔL*, Δa*, Δb*, ΔC*, ΔH* di ogni L*a*b* rispetto al riferimento attivo della tabella.",
            ["pl-PL"] = "ΔE*ab, ΔE00, ΔE CMC oraz ΔL*, Δa*, Δb*, ΔC*, ΔH* każdego L*a*b* względem aktywnego odniesienia tabeli.",
            ["pt-BR"] = "ΔE*ab, ΔE00, ΔE CMC e ΔL*, Δa*, Δb*, ΔC*, ΔH* de cada L*a*b* em relação à referência ativa da tabela.",
            ["tr-TR"] = "Her L*a*b* değerinin tablonun etkin referansına göre ΔE*ab, ΔE00, ΔE CMC ve ΔL*, Δa*, Δb*, ΔC*, ΔH* değerleri.",
            ["ko-KR"] = "테이블의 활성 기준에 대한 각 L*a*b*의 ΔE*ab, ΔE00, ΔE CMC 및 ΔL*, Δa*, Δb*, ΔC*, ΔH*.",
            ["ja-JP"] = "テーブルのアクティブな基準に対する各 L*a*b* の ΔE*ab、ΔE00、ΔE CMC と ΔL*、Δa*、Δb*、ΔC*、ΔH*。",
            ["zh-CN"] = "计算每个 L*a*b* 相对于表格活动参考的 ΔE*ab、ΔE00、ΔE CMC 以及 ΔL*、Δa*、Δb*、ΔC*、ΔH*。",
        },
        Category = Category,
        MetricIdPrefix = MetricIdPrefix,
        Standard = "ISO/CIE 11664-6",
        ActiveByDefault = true,
        Execution = ExtensionExecution.OnRead,
    };

    /// <summary>
    /// The Metric keys must match the keys of the values dictionary in Compute exactly, and none
    /// may contain an underscore, because Compute recovers the key from the text after the last
    /// '_'.
    /// </summary>
    private static readonly (string Metric, string Name, string[] Methods)[] Outputs =
    [
        ("dE76", "ΔE*ab", ["ISO/CIE 11664-4"]),
        ("dE00", "ΔE00", ["ISO/CIE 11664-6"]),
        ("dECMC", "ΔE CMC", ["ISO 105-J03"]),
        ("dL", "ΔL*", ["ISO/CIE 11664-4"]),
        ("da", "Δa*", ["ISO/CIE 11664-4"]),
        ("db", "Δb*", ["ISO/CIE 11664-4"]),
        ("dC", "ΔC*", ["ISO/CIE 11664-4"]),
        ("dH", "ΔH*", ["ISO/CIE 11664-4"]),
    ];

    /// <summary>
    /// For example, a key of "LAB" and an output of "dE00" give MetricIdPrefix + "LAB_dE00".
    /// </summary>
    public static string MetricId(string key, string output) => MetricIdPrefix + key + "_" + output;

    public int AlgorithmVersion => 1;
    /// <summary>
    /// These weights are read back through Settings as CmcL and CmcC in both Declare and Compute.
    /// </summary>
    public string DefaultConfiguration => "{\"cmcL\":2,\"cmcC\":1}";

    public IReadOnlyList<ExtensionGroup> Declare(ExtensionBundle bundle, ExtensionConfiguration configuration)
    {
        var settings = configuration.Read<Settings>();
        // The "0.#" format keeps at most one decimal, so the defaults produce "2:1" and a CmcL of
        // 1.5 produces "1.5:1". The result shows in the ΔE CMC label, for example "ΔE CMC(2:1)".
        var cmc = $"{settings.CmcL:0.#}:{settings.CmcC:0.#}";
        // The input order [L, A, B] matters, because Lab in Compute reads ids[0], ids[1] and
        // ids[2] as L, a and b.
        return [.. Triples(bundle).Select(triple => new ExtensionGroup(
            triple.Key,
            [triple.L, triple.A, triple.B],
            [.. Outputs.Select(output => new ExtensionMetric(
                MetricId(triple.Key, output.Metric),
                new Dictionary<string, string> { ["en-US"] = (output.Metric == "dECMC" ? $"ΔE CMC({cmc})" : output.Name) + triple.Label },
                default, null, 2, output.Methods,
                $"Sample minus the table's active reference, from {triple.L}, {triple.A}, {triple.B}"))]))];
    }

    /// <summary>
    /// Yields one Triple per complete set and skips any lightness metric whose a and b partners are
    /// absent from the bundle.
    /// </summary>
    private static IEnumerable<Triple> Triples(ExtensionBundle bundle)
    {
        var ids = bundle.Metrics.Select(metric => metric.MetricId).ToHashSet(StringComparer.Ordinal);
        // The plain LAB set is yielded first with an empty label. "LAB_L" matches neither of the
        // later patterns, so the loop below does not yield it a second time.
        if (ids.Contains("LAB_L") && ids.Contains("LAB_A") && ids.Contains("LAB_B"))
        {
            yield return new Triple("LAB", "LAB_L", "LAB_A", "LAB_B", "");
        }

        foreach (var metric in bundle.Metrics)
        {
            var lightness = metric.MetricId;
            if (lightness.StartsWith("Col_", StringComparison.Ordinal)
                && lightness.EndsWith("_L", StringComparison.Ordinal))
            {
                // "Col_X_L" becomes prefix "Col_X", which needs "Col_X_A" and "Col_X_B". The key
                // is "X", which may itself contain underscores.
                var prefix = lightness[..^2];
                if (!ids.Contains($"{prefix}_A") || !ids.Contains($"{prefix}_B"))
                {
                    continue;
                }

                // An English name such as "L* Sample" gives the label " Sample". Any other name,
                // or a missing en-US entry, gives no label.
                var name = metric.Names.TryGetValue("en-US", out var text) ? text : "";
                yield return new Triple(prefix["Col_".Length..], lightness, $"{prefix}_A", $"{prefix}_B",
                    name.StartsWith("L* ", StringComparison.Ordinal) ? " " + name[3..] : "");
                continue;
            }

            // This matches ids such as "L*(M1)". The captured suffix "(M1)" then requires "a*(M1)"
            // and "b*(M1)", produces the key "M1" once KeyCharacters has stripped the
            // non-alphanumerics, and produces the label " (M1)".
            var suffix = InstrumentLightness().Match(lightness);
            if (suffix is not { Success: true })
            {
                continue;
            }

            var method = suffix.Groups["suffix"].Value;
            if (!ids.Contains($"a*{method}") || !ids.Contains($"b*{method}"))
            {
                continue;
            }

            yield return new Triple(KeyCharacters().Replace(method, ""), lightness, $"a*{method}", $"b*{method}", $" {method}");
        }
    }

    public Task<IReadOnlyDictionary<string, object>> Compute(ExtensionInput input, CancellationToken cancellationToken)
    {
        var ids = input.Group.InputMetricIds;
        // If there is no reference, or either side lacks any of L, a or b, the method returns an
        // empty dictionary rather than throwing.
        if (input.Reference is not { } reference
            || Lab(id => reference.Values.TryGetValue(id, out var found) ? found : default(double?), ids) is not { } expected
            || Lab(id => Number(input.Measurement.GetValue(id)), ids) is not { } actual)
        {
            return Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>());
        }

        var settings = input.Configuration.Read<Settings>();
        // Each value is the sample minus the reference, with expected passed as the reference and
        // actual as the sample.
        var components = Colour.Components(expected, actual);

        var values = new Dictionary<string, double>
        {
            ["dE76"] = Colour.DeltaE76(expected, actual),
            ["dE00"] = Colour.DeltaE2000(expected, actual),
            ["dECMC"] = Colour.DeltaECmc(expected, actual, settings.CmcL, settings.CmcC),
            ["dL"] = components.DL,
            ["da"] = components.DA,
            ["db"] = components.DB,
            ["dC"] = components.DC,
            ["dH"] = components.DH,
        };
        // An output id such as prefix + "D65_10_dE76" splits at its last underscore to "dE76", so
        // keys that contain underscores still resolve.
        return Task.FromResult<IReadOnlyDictionary<string, object>>(input.Group.Outputs.ToDictionary(output => output.MetricId,
            output => (object)values[output.MetricId[(output.MetricId.LastIndexOf('_') + 1)..]]));
    }

    /// <summary>
    /// Returns null as soon as any of the three lookups yields no value.
    /// </summary>
    private static CieLab? Lab(Func<string, double?> value, IReadOnlyList<string> ids)
    {
        return value(ids[0]) is { } l && value(ids[1]) is { } a && value(ids[2]) is { } b ? new CieLab(l, a, b) : null;
    }

    /// <summary>
    /// The common numeric types are converted directly. Other IConvertible values are formatted and
    /// parsed with the invariant culture, so "12.5" parses, while a non-numeric string or a bool
    /// gives null.
    /// </summary>
    private static double? Number(object? value)
    {
        switch (value)
        {
            case double number: return number;
            case float number: return number;
            case decimal number: return (double)number;
            case int number: return number;
            case long number: return number;
            case IConvertible convertible when double.TryParse(convertible.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number): return number;
            default: return null;
        }
    }

    private sealed record Triple(string Key, string L, string A, string B, string Label);

    [GeneratedRegex("^L\\*(?<suffix>\\(.+\\))$")]
    private static partial Regex InstrumentLightness();

    [GeneratedRegex("[^A-Za-z0-9]")]
    private static partial Regex KeyCharacters();
}
