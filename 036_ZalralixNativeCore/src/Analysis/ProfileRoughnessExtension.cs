/*
 * Computes profile roughness parameters for each heightmap source of a measurement and presents
 * them as analysis-extension metrics. Read turns five settings (directions, all lines, line count,
 * bands, parameters) from an analysis configuration into an Options record. Declare and Compute
 * both use that record, so the metrics declared and the metrics computed come from the same nested
 * loops over direction, band and chosen parameter. Declare builds one group per heightmap source,
 * with a mean metric and a standard-deviation metric for each combination. Compute loads the
 * heightmap, calls ProfileRoughnessMath once per direction and band, and stores the results under
 * ids built by MetricId.
 */
#pragma warning disable CS1591

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalralix.Analysis;
using Zalralix.Services.Gloss;

namespace Zalralix.NativeCore.Analysis
{
    /// <summary>ISO 21920-2 profile roughness, as the mean over the lines of a heightmap.</summary>
    public sealed class ProfileRoughnessExtension : IAnalysisExtension
    {
        /// <summary>
        /// Identifies the extension in Info. Metric ids do not use this value; they use
        /// MetricIdPrefix instead.
        /// </summary>
        public const string ExtensionId = "jalsavo.roughness.profile";
        /// <summary>
        /// MetricId puts this prefix in front of the source metric id, so every metric id starts
        /// with it. Info also publishes it.
        /// </summary>
        public const string MetricIdPrefix = "Prof_";
        /// <summary>
        /// Published through Info as the standard that the metrics refer to.
        /// </summary>
        public const string Standard = "ISO 21920-2";

        // ---- the settings the measurement overview renders -------------------------------------

        public static readonly ExtensionSetting DirectionSetting = new(
            "directions",
            new Dictionary<string, string>
            {
                ["en-US"] = "Directions",
                ["de-DE"] = "Richtungen",
                ["fr-FR"] = "Directions",
                ["nl-NL"] = "Richtingen",
                ["cs-CZ"] = "Směry",
                ["es-ES"] = "Direcciones",
                ["it-IT"] = "Direzioni",
                ["pl-PL"] = "Kierunki",
                ["pt-BR"] = "Direções",
                ["tr-TR"] = "Yönler",
                ["ko-KR"] = "방향",
                ["ja-JP"] = "方向",
                ["zh-CN"] = "方向",
            },
            ExtensionSettingKind.MultiChoice,
            new JsonArray("vertical", "horizontal"),
            new[]
            {
                new ExtensionSettingOption("vertical", new Dictionary<string, string>
                {
                    ["en-US"] = "↕ vertical",
                    ["de-DE"] = "↕ senkrecht",
                    ["fr-FR"] = "↕ vertical",
                    ["nl-NL"] = "↕ verticaal",
                    ["cs-CZ"] = "↕ svisle",
                    ["es-ES"] = "↕ vertical",
                    ["it-IT"] = "↕ verticale",
                    ["pl-PL"] = "↕ pionowo",
                    ["pt-BR"] = "↕ vertical",
                    ["tr-TR"] = "↕ dikey",
                    ["ko-KR"] = "↕ 세로",
                    ["ja-JP"] = "↕ 垂直",
                    ["zh-CN"] = "↕ 垂直",
                }),
                new ExtensionSettingOption("horizontal", new Dictionary<string, string>
                {
                    ["en-US"] = "↔ horizontal",
                    ["de-DE"] = "↔ waagerecht",
                    ["fr-FR"] = "↔ horizontal",
                    ["nl-NL"] = "↔ horizontaal",
                    ["cs-CZ"] = "↔ vodorovně",
                    ["es-ES"] = "↔ horizontal",
                    ["it-IT"] = "↔ orizzontale",
                    ["pl-PL"] = "↔ poziomo",
                    ["pt-BR"] = "↔ horizontal",
                    ["tr-TR"] = "↔ yatay",
                    ["ko-KR"] = "↔ 가로",
                    ["ja-JP"] = "↔ 水平",
                    ["zh-CN"] = "↔ 水平",
                }),
            });

        /// <summary>
        /// A toggle that is off by default. When it is true, Read sets All to true and the
        /// line-count setting is hidden. The calculation-method text of every mean metric then
        /// switches to the every-line wording.
        /// </summary>
        public static readonly ExtensionSetting AllLinesSetting = new(
            "allLines",
            new Dictionary<string, string>
            {
                ["en-US"] = "Every row and column",
                ["de-DE"] = "Jede Zeile und Spalte",
                ["fr-FR"] = "Chaque ligne et chaque colonne",
                ["nl-NL"] = "Elke rij en kolom",
                ["cs-CZ"] = "Každý řádek a sloupec",
                ["es-ES"] = "Todas las filas y columnas",
                ["it-IT"] = "Ogni riga e colonna",
                ["pl-PL"] = "Każdy wiersz i każda kolumna",
                ["pt-BR"] = "Todas as linhas e colunas",
                ["tr-TR"] = "Her satır ve sütun",
                ["ko-KR"] = "모든 행과 열",
                ["ja-JP"] = "すべての行と列",
                ["zh-CN"] = "所有行和列",
            },
            ExtensionSettingKind.Toggle, JsonValue.Create(false),
            Descriptions: new Dictionary<string, string>
            {
                ["en-US"] = "Averages over every line of the heightmap instead of a number of evenly "
                    + "spread ones; slower on large maps.",
                ["de-DE"] = "Mittelt über jede Linie der Höhenkarte statt über eine Anzahl gleichmäßig verteilter; "
                    + "bei großen Karten langsamer.",
                ["fr-FR"] = "Calcule la moyenne sur toutes les lignes de la carte des hauteurs au lieu d'un nombre "
                    + "de lignes uniformément réparties\u00A0; plus lent sur les grandes cartes.",
                ["nl-NL"] = "Middelt over elke lijn van de hoogtekaart in plaats van over een aantal gelijkmatig "
                    + "verdeelde lijnen; trager bij grote kaarten.",
                ["cs-CZ"] = "Průměruje přes všechny čáry výškové mapy místo určitého počtu rovnoměrně rozložených; "
                    + "u velkých map je pomalejší.",
                ["es-ES"] = "Calcula la media sobre cada línea del mapa de alturas en lugar de sobre un número de "
                    + "líneas distribuidas uniformemente; más lento en mapas grandes.",
                ["it-IT"] = "Calcola la media su ogni linea della mappa delle altezze anziché su un numero di linee "
                    + "distribuite uniformemente; più lento sulle mappe di grandi dimensioni.",
                ["pl-PL"] = "Uśrednia wszystkie linie mapy wysokości zamiast pewnej liczby równomiernie rozłożonych; "
                    + "wolniejsze przy dużych mapach.",
                ["pt-BR"] = "Calcula a média sobre todas as linhas do mapa de altura em vez de um número de linhas "
                    + "uniformemente distribuídas; mais lento em mapas grandes.",
                ["tr-TR"] = "Eşit dağıtılmış belirli sayıda çizgi yerine yükseklik haritasının her çizgisi üzerinden "
                    + "ortalama alır; büyük haritalarda daha yavaştır.",
                ["ko-KR"] = "고르게 분포된 일정 수의 선 대신 높이 맵의 모든 선에 대해 평균을 구합니다. 큰 맵에서는 더 느립니다.",
                ["ja-JP"] = "均等に配置した一定数の線ではなく、高さマップのすべての線で平均します。大きなマップでは処理が遅くなります。",
                ["zh-CN"] = "对高度图的所有线条求平均，而不是对若干均匀分布的线条求平均；在大型高度图上速度较慢。",
            });

        /// <summary>
        /// Number of lines per direction: default 11, allowed range 1 to 201. The Visible pair
        /// shows it only while allLines is false. Read rounds it to an int with Math.Round, which
        /// rounds halves to even, so a stored 10.5 becomes 10 and 11.5 becomes 12.
        /// </summary>
        public static readonly ExtensionSetting LinesSetting = new(
            "lines",
            new Dictionary<string, string>
            {
                ["en-US"] = "Lines per direction",
                ["de-DE"] = "Linien je Richtung",
                ["fr-FR"] = "Lignes par direction",
                ["nl-NL"] = "Lijnen per richting",
                ["cs-CZ"] = "Čar na směr",
                ["es-ES"] = "Líneas por dirección",
                ["it-IT"] = "Linee per direzione",
                ["pl-PL"] = "Linie na kierunek",
                ["pt-BR"] = "Linhas por direção",
                ["tr-TR"] = "Yön başına çizgi",
                ["ko-KR"] = "방향당 선 수",
                ["ja-JP"] = "方向あたりの線の数",
                ["zh-CN"] = "每个方向的线条数",
            },
            ExtensionSettingKind.Number, JsonValue.Create(11),
            Minimum: 1, Maximum: 201, Visible: ("allLines", "false"),
            Descriptions: new Dictionary<string, string>
            {
                ["en-US"] = "Spread evenly across the heightmap, without the edges.",
                ["de-DE"] = "Gleichmäßig über die Höhenkarte verteilt, ohne die Ränder.",
                ["fr-FR"] = "Uniformément réparties sur la carte des hauteurs, sans les bords.",
                ["nl-NL"] = "Gelijkmatig verdeeld over de hoogtekaart, zonder de randen.",
                ["cs-CZ"] = "Rovnoměrně rozložené po výškové mapě, bez okrajů.",
                ["es-ES"] = "Distribuidas uniformemente por el mapa de alturas, sin los bordes.",
                ["it-IT"] = "Distribuite uniformemente sulla mappa delle altezze, esclusi i bordi.",
                ["pl-PL"] = "Rozłożone równomiernie na mapie wysokości, bez krawędzi.",
                ["pt-BR"] = "Distribuídas uniformemente pelo mapa de altura, sem as bordas.",
                ["tr-TR"] = "Kenarlar hariç, yükseklik haritasına eşit şekilde dağıtılır.",
                ["ko-KR"] = "가장자리를 제외하고 높이 맵 전체에 고르게 분포됩니다.",
                ["ja-JP"] = "端を除き、高さマップ全体に均等に配置されます。",
                ["zh-CN"] = "在高度图上均匀分布，不含边缘。",
            });

        /// <summary>
        /// Band choice stored under the key bands and built by TopographyBandChoice. In Read,
        /// TopographyBandChoice.Of turns its value into the band list of Options.
        /// </summary>
        public static readonly ExtensionSetting BandSetting = TopographyBandChoice.Setting("bands");

        /// <summary>The parameters, in column order.</summary>
        public static readonly IReadOnlyList<Parameter> Parameters = new Parameter[]
        {
            new("ra", "a", true, s => s.Ra),
            new("rq", "q", true, s => s.Rq),
            new("rz", "z", true, s => s.Rz),
            new("rmax", "max", true, s => s.Rmax),
            new("rt", "t", true, s => s.Rt),
            new("rsm", "Sm", false, s => s.RSm),
            new("rpc", "Pc", false, s => s.RPc),
        };

        /// <summary>
        /// Multi-choice over the keys of Parameters. The default is all seven keys, so a new
        /// configuration computes every parameter. Option labels exist only for en-US and are R
        /// followed by the symbol, so rsm shows as RSm and rmax as Rmax.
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
                ["zh-CN"] = "参数",
            },
            ExtensionSettingKind.MultiChoice,
            new JsonArray(Parameters.Select(parameter => (JsonNode?)JsonValue.Create(parameter.Key)).ToArray()),
            Parameters.Select(parameter =>
                new ExtensionSettingOption(parameter.Key, new Dictionary<string, string>
                {
                    ["en-US"] = $"R{parameter.Symbol}",
                })).ToList());

        public int AlgorithmVersion => 1;

        /// <summary>Reads the settings the user chose from an analysis's configuration.</summary>
        private static Options Read(ExtensionConfiguration configuration)
        {
            // Both multi-choice values become string sets compared ordinally and case-sensitively,
            // so only exact lowercase keys such as vertical or rpc match.
            var wantedDirections = Strings(DirectionSetting.Value(configuration));
            var wantedParameters = Strings(ParameterSetting.Value(configuration));

            // Direction order is fixed here as Vertical, then Horizontal, whatever order the
            // stored array has. This order drives both the declaration in Outputs and the
            // computation in Compute. An empty or unmatched array leaves the list empty, so no
            // metrics are declared or computed.
            var directions = new List<ProfileDirection>();
            // nameof yields Vertical, lowered here to vertical, which is the key of the matching
            // direction option. Horizontal works the same way.
            if (wantedDirections.Contains(nameof(ProfileDirection.Vertical).ToLowerInvariant()))
            {
                directions.Add(ProfileDirection.Vertical);
            }
            if (wantedDirections.Contains(nameof(ProfileDirection.Horizontal).ToLowerInvariant()))
            {
                directions.Add(ProfileDirection.Horizontal);
            }

            // Chosen keeps the order of Parameters, not the stored order. Choosing rt and ra gives
            // ra, then rt, and that order carries into the output columns.
            return new Options(
                directions,
                AllLinesSetting.Value(configuration).GetValue<bool>(),
                (int)Math.Round(LinesSetting.Number(configuration)),
                TopographyBandChoice.Of(BandSetting, configuration),
                Parameters.Where(parameter => wantedParameters.Contains(parameter.Key)).ToList());

            // Expects a JSON array of strings. ToHashSet drops duplicate entries, so a key stored
            // twice still counts once.
            static HashSet<string> Strings(JsonNode node) =>
                node.AsArray().Select(item => item!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>The metric id of one parameter of an already-developed dataset.</summary>
        public static string MetricId(
            string sourceMetricId,
            ProfileDirection direction,
            TopographyBandChoice band,
            string parameterKey,
            bool deviation = false) =>
            $"{MetricIdPrefix}{sourceMetricId}_"
                + $"{(direction == ProfileDirection.Vertical ? "V" : "H")}_"
                + $"{(band.IdSegment is not null ? band.IdSegment + "_" : "")}"
                + $"{parameterKey}{(deviation ? "_sd" : "")}";

        /// <summary>
        /// Sources whose Kind is not exactly heightmap get no group. Each heightmap source becomes
        /// one group keyed by its metric id, with itself as the only source.
        /// </summary>
        public IReadOnlyList<ExtensionGroup> Declare(ExtensionBundle bundle, ExtensionConfiguration configuration)
        {
            var options = Read(configuration);
            return bundle.Sources
                .Where(source => source.Kind == "heightmap")
                .Select(source => new ExtensionGroup(source.MetricId, [source.MetricId], Outputs(source, options), false))
                .ToList();
        }

        /// <summary>The metrics one heightmap gets: every chosen parameter, as mean and standard deviation.</summary>
        private static List<ExtensionMetric> Outputs(
            ExtensionDataSource source, Options options)
        {
            // Shared calculation-method text for every mean metric. The count is formatted with
            // the invariant culture, so 11 lines always reads "Mean over 11 evenly spread lines,
            // without the edges".
            var lines = options.All
                ? "Mean over every line of the heightmap"
                : string.Create(CultureInfo.InvariantCulture,
                    $"Mean over {options.Lines} evenly spread lines, without the edges");
            // Metrics are added by direction, then band, then parameter, with the mean before its
            // deviation. Two directions, one band and all seven parameters give 2 × 1 × 7 × 2 = 28
            // metrics.
            var outputs = new List<ExtensionMetric>();
            foreach (var direction in options.Directions)
            {
                var arrow = direction == ProfileDirection.Vertical ? "↕" : "↔";
                // Each band from TopographyBandChoice.Of brings its own id segment, labels and
                // symbol prefix.
                foreach (var band in options.Bands)
                {
                    // The prefix depends on the band, so the same parameter gets a different
                    // symbol in each band.
                    var prefix = ProfileParameterMath.PrefixOf(band.Band);
                    // When the band has no id segment, the label is only the source label. This
                    // matches MetricId, which also leaves out the band part in that case.
                    string English() => band.IdSegment is null
                        ? source.Label
                        : $"{source.Label}, {band.Label}";
                    string German() => band.IdSegment is null
                        ? source.Label
                        : $"{source.Label}, {band.GermanLabel}";
                    foreach (var parameter in options.Chosen)
                    {
                        // The symbol joins the band prefix, the parameter symbol and the direction
                        // arrow; for rz in the horizontal direction it is prefix + "z" + " ↔".
                        var symbol = prefix + parameter.Symbol + " " + arrow;
                        // The unit is chosen by key: rsm gets mm and rpc gets 1/cm, while every
                        // other parameter takes the heightmap's own unit.
                        var unit = parameter.Key switch
                        {
                            "rsm" => "mm",
                            "rpc" => "1/cm",
                            _ => source.Unit,
                        };
                        // The mean metric. For example, source id HM, vertical direction, band
                        // segment W and key rz give Prof_HM_V_W_rz. Labels exist only in English
                        // and German, and values have three decimal places.
                        outputs.Add(new ExtensionMetric(
                            MetricId(source.MetricId, direction, band, parameter.Key),
                            new Dictionary<string, string>
                            {
                                ["en-US"] = $"{symbol} ({English()})",
                                ["de-DE"] = $"{symbol} ({German()})",
                            },
                            ExtensionDataType.Decimal, unit,
                            DecimalPlaces: 3,
                            CalculationMethod: $"{lines}; {band.Label}; {Simplified}"));
                        // The deviation metric has the same id with _sd appended, such as
                        // Prof_HM_V_W_rz_sd, and a leading σ in its label. Its method text
                        // describes the spread over lines instead of the line selection.
                        outputs.Add(new ExtensionMetric(
                            MetricId(source.MetricId, direction, band, parameter.Key, deviation: true),
                            new Dictionary<string, string>
                            {
                                ["en-US"] = $"σ {symbol} ({English()})",
                                ["de-DE"] = $"σ {symbol} ({German()})",
                            },
                            ExtensionDataType.Decimal, unit,
                            DecimalPlaces: 3,
                            CalculationMethod: $"Standard deviation over the lines; {band.Label}; {Simplified}"));
                    }
                }
            }
            return outputs;
        }

        /// <summary>
        /// Appended to the calculation method of every declared metric, both means and deviations.
        /// </summary>
        private const string Simplified = "parameters as defined in ISO 21920-2; "
                + "Rz and Rmax over five equal parts of the line, no λs filter";

        /// <summary>
        /// Ids are built from input.Group.SourceKey, whereas Outputs built them from the source's
        /// MetricId. Written values line up with declared metrics only when these two are the same
        /// string.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, object?>> Compute(
            ExtensionInput input, CancellationToken cancellationToken)
        {
            var source = input.Group.SourceKey;
            // Loads the heightmap for that key. A null result returns an empty dictionary, so no
            // metric of the group gets a value.
            var heightmap = await input.Measurement.Load<Heightmap>(source, cancellationToken);
            if (heightmap is null)
            {
                return new Dictionary<string, object?>();
            }

            // The configuration is read again here, so the directions, bands and parameters follow
            // the same order and filters as in Declare.
            var options = Read(input.Configuration);
            // Copies the heightmap's size, heights and millimetre pixel sizes into the structure
            // that ProfileRoughnessMath.Compute reads.
            var data = new GlossPlot3DData
            {
                Columns = heightmap.Columns,
                Rows = heightmap.Rows,
                HeightData = heightmap.Heights,
                PixelSizeX = heightmap.PixelSizeXMm,
                PixelSizeY = heightmap.PixelSizeYMm,
            };
            var results = new Dictionary<string, object?>();
            foreach (var direction in options.Directions)
            {
                foreach (var band in options.Bands)
                {
                    // The token is not passed to ProfileRoughnessMath.Compute, so a cancel is
                    // noticed only here, before each direction-and-band pair.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Lines is passed even when All is set. The result holds one parameter set for
                    // the mean over the lines and one for the deviation, or is null.
                    var outputs = ProfileRoughnessMath.Compute(
                        data, direction, band.Band, band.CutoffMm, options.Lines, options.All);
                    // A null result skips every parameter of this direction and band, so none of
                    // their ids appear. The other pairs still run.
                    if (outputs is null)
                    {
                        continue;
                    }
                    foreach (var parameter in options.Chosen)
                    {
                        // A parameter whose mean is not a finite number is not written at all.
                        var mean = parameter.Value(outputs.Mean);
                        if (!double.IsFinite(mean))
                        {
                            continue;
                        }
                        // Uses the same id scheme as Outputs, for example Prof_HM_H_ra when the
                        // band has no id segment.
                        results[MetricId(source, direction, band, parameter.Key)] = mean;
                        // Only the mean is tested. Once the mean passes, its deviation is written
                        // with whatever value parameter.Value returns.
                        results[MetricId(source, direction, band, parameter.Key, deviation: true)] =
                            parameter.Value(outputs.Deviation);
                    }
                }
            }
            // Holds two entries for each parameter whose mean was finite, and none for skipped
            // pairs or non-finite means.
            return results;
        }

        /// <summary>One parameter: where it comes out of a result and how to show it.</summary>
        public sealed record Parameter(
            string Key, string Symbol, bool HasHeightUnit, Func<ProfileParameterSet, double> Value);

        /// <summary>The settings of an analysis.</summary>
        private sealed record Options(
            IReadOnlyList<ProfileDirection> Directions,
            bool All,
            int Lines,
            IReadOnlyList<TopographyBandChoice> Bands,
            IReadOnlyList<Parameter> Chosen);

        /// <summary>
        /// The extension is inactive by default and runs in the background. Names and Descriptions
        /// cover the same thirteen locales as the settings, and MetricIdPrefix and Standard reuse
        /// the constants above.
        /// </summary>
        public ExtensionInfo Info { get; } = new()
        {
            Id = ExtensionId,
            Names = new Dictionary<string, string>
            {
                ["en-US"] = "Profile roughness",
                ["de-DE"] = "Profilrauheit",
                ["fr-FR"] = "Rugosité de profil",
                ["nl-NL"] = "Profielruwheid",
                ["cs-CZ"] = "Profilová drsnost",
                ["es-ES"] = "Rugosidad de perfil",
                ["it-IT"] = "Rugosità del profilo",
                ["pl-PL"] = "Chropowatość profilu",
                ["pt-BR"] = "Rugosidade de perfil",
                ["tr-TR"] = "Profil pürüzlülüğü",
                ["ko-KR"] = "프로필 거칠기",
                ["ja-JP"] = "プロファイル粗さ",
                ["zh-CN"] = "轮廓粗糙度",
            },
            Descriptions = new Dictionary<string, string>
            {
                ["en-US"] = "Ra, Rq, Rz, Rmax, Rt, RSm and RPc of every heightmap, as the mean over parallel profiles in both directions. "
                    + "Sampling lengths and filtering are simplified, so values can differ from a stylus instrument.",
                ["de-DE"] = "Ra, Rq, Rz, Rmax, Rt, RSm und RPc jeder Heightmap, als Mittel über parallele Profile in beiden Richtungen. "
                    + "Einzelmessstrecken und Filterung sind vereinfacht, daher können Werte von einem Tastschnittgerät abweichen.",
                ["fr-FR"] = "Ra, Rq, Rz, Rmax, Rt, RSm et RPc de chaque carte des hauteurs, en moyenne sur des profils parallèles dans les deux directions. "
                    + "Les longueurs de base et le filtrage sont simplifiés\u00A0; les valeurs peuvent donc différer de celles d'un rugosimètre à palpeur.",
                ["nl-NL"] = "Ra, Rq, Rz, Rmax, Rt, RSm en RPc van elke hoogtekaart, als gemiddelde over parallelle profielen in beide richtingen. "
                    + "Bemonsteringslengtes en filtering zijn vereenvoudigd, dus waarden kunnen afwijken van die van een tasterinstrument.",
                ["cs-CZ"] = "Ra, Rq, Rz, Rmax, Rt, RSm a RPc každé výškové mapy jako průměr přes rovnoběžné profily v obou směrech. "
                    + "Základní délky a filtrace jsou zjednodušené, proto se hodnoty mohou lišit od dotykového profiloměru.",
                ["es-ES"] = "Ra, Rq, Rz, Rmax, Rt, RSm y RPc de cada mapa de alturas, como media sobre perfiles paralelos en ambas direcciones. "
                    + "Las longitudes de muestreo y el filtrado están simplificados, por lo que los valores pueden diferir de los de un rugosímetro de palpador.",
                ["it-IT"] = "Ra, Rq, Rz, Rmax, Rt, RSm e RPc di ogni mappa delle altezze, come media su profili paralleli in entrambe le direzioni. "
                    + "Le lunghezze di campionamento e il filtraggio sono semplificati, quindi i valori possono differire da quelli di un rugosimetro a stilo.",
                ["pl-PL"] = "Ra, Rq, Rz, Rmax, Rt, RSm i RPc każdej mapy wysokości jako średnia z równoległych profili w obu kierunkach. "
                    + "Odcinki elementarne i filtrowanie są uproszczone, więc wartości mogą różnić się od wyników profilometru stykowego.",
                ["pt-BR"] = "Ra, Rq, Rz, Rmax, Rt, RSm e RPc de cada mapa de altura, como a média sobre perfis paralelos em ambas as direções. "
                    + "Os comprimentos de amostragem e a filtragem são simplificados, portanto os valores podem diferir dos de um rugosímetro de apalpador.",
                ["tr-TR"] = "Her yükseklik haritasının Ra, Rq, Rz, Rmax, Rt, RSm ve RPc değerleri, her iki yöndeki paralel profillerin ortalaması olarak. "
                    + "Örnekleme uzunlukları ve filtreleme basitleştirildiğinden değerler iğneli (stylus) bir cihazdan farklı olabilir.",
                ["ko-KR"] = "양방향의 평행 프로필에 대한 평균으로 구한 각 높이 맵의 Ra, Rq, Rz, Rmax, Rt, RSm 및 RPc. "
                    + "샘플링 길이와 필터링이 단순화되어 있으므로 촉침식 장비와 값이 다를 수 있습니다.",
                ["ja-JP"] = "各高さマップの Ra、Rq、Rz、Rmax、Rt、RSm、RPc。両方向の平行なプロファイルの平均として計算します。"
                    + "基準長さとフィルター処理は簡略化されているため、触針式測定器の値とは異なる場合があります。",
                ["zh-CN"] = "计算每张高度图的 Ra、Rq、Rz、Rmax、Rt、RSm 和 RPc，取两个方向上平行轮廓的平均值。"
                    + "取样长度和滤波经过简化，因此数值可能与触针式仪器的结果不同。",
            },
            Category = "topography",
            MetricIdPrefix = MetricIdPrefix,
            Standard = Standard,
            ActiveByDefault = false,
            Execution = ExtensionExecution.Background,
        };

        /// <summary>
        /// The settings in this order: directions, all lines, line count, bands, parameters.
        /// LinesSetting's Visible condition refers to AllLinesSetting by its key allLines.
        /// </summary>
        public IReadOnlyList<ExtensionSetting> Settings { get; } =
        [
            DirectionSetting, AllLinesSetting, LinesSetting, BandSetting, ParameterSetting,
        ];
    }
}
