using Zalralix.Analysis;
using Zalralix.Helpers;
using Zalralix.Services.Quantities;

namespace Zalralix.NativeCore.Analysis;

/// <summary>
/// Shared physical quantities: the columns of the same quantity that the instruments measure with several conditions are merged into one column
/// for that quantity.
/// </summary>
/// <remarks>
/// A quantity is measured at several instrument conditions, and the columns they produce are equivalent but incomparable, because the
/// instrument names them itself. These virtual metrics give the one column each quantity is known by, in the quantity's unit. Each row takes
/// the value of the first of the quantity's metrics that has a finite number. A metric that belongs to no quantity in <see cref="QuantityCatalogue"/>
/// adds no column.
/// </remarks>
public sealed partial class QuantityExtension : IAnalysisExtension
{
  public int AlgorithmVersion { get; } = 1;

  public ExtensionInfo Info { get; } = new()
  {
    Id = ExtensionId,
    Names = new Dictionary<string, string>
    {
      ["en-US"] = "Shared quantities",
      ["de-DE"] = "Gemeinsame Größen",
      ["fr-FR"] = "Grandeurs partagées",
      ["nl-NL"] = "Gedeelde grootheden",
      ["cs-CZ"] = "Společné veličiny",
      ["es-ES"] = "Magnitudes compartidas",
      ["it-IT"] = "Grandezze condivise",
      ["pl-PL"] = "Wspólne wielkości",
      ["pt-BR"] = "Grandezas compartilhadas",
      ["tr-TR"] = "Ortak büyüklükler",
      ["ko-KR"] = "공통 물리량",
      ["ja-JP"] = "共通の物理量",
      ["zh-CN"] = "共享物理量"
    },
    Descriptions = new Dictionary<string, string>
    {
      ["en-US"] = "One column per quantity many instruments measure, such as Gloss 60°, Haze C or DOI, so their values compare.",
      ["de-DE"] = "Eine Spalte je Größe, die viele Geräte messen, etwa Gloss 60°, Haze C oder DOI, damit ihre Werte vergleichbar sind.",
      ["fr-FR"] = "Une colonne par grandeur mesurée par de nombreux instruments, comme Gloss 60°, Haze C ou DOI, afin que leurs valeurs soient comparables.",
      ["nl-NL"] = "Eén kolom per grootheid die veel instrumenten meten, zoals Gloss 60°, Haze C of DOI, zodat de waarden vergelijkbaar zijn.",
      ["cs-CZ"] = "Jeden sloupec na veličinu, kterou měří mnoho přístrojů, například Gloss 60°, Haze C nebo DOI, aby byly jejich hodnoty porovnatelné.",
      ["es-ES"] = "Una columna por cada magnitud que miden muchos instrumentos, como Gloss 60°, Haze C o DOI, para que sus valores sean comparables.",
      ["it-IT"] = "Una colonna per ogni grandezza misurata da molti strumenti, come Gloss 60°, Haze C o DOI, in modo che i loro valori siano confrontabili.",
      ["pl-PL"] = "Jedna kolumna na wielkość mierzoną przez wiele przyrządów, np. Gloss 60°, Haze C lub DOI, aby ich wartości były porównywalne.",
      ["pt-BR"] = "Uma coluna por grandeza que muitos instrumentos medem, como Gloss 60°, Haze C ou DOI, para que seus valores sejam comparáveis.",
      ["tr-TR"] = "Gloss 60°, Haze C veya DOI gibi birçok cihazın ölçtüğü her büyüklük için bir sütun; böylece değerleri karşılaştırılabilir.",
      ["ko-KR"] = "Gloss 60°, Haze C 또는 DOI처럼 여러 장비가 측정하는 물리량마다 열 하나를 두어 값을 비교할 수 있게 합니다.",
      ["ja-JP"] = "Gloss 60°、Haze C、DOI など、多くの測定器で測定される物理量ごとに 1 列を使用し、値を比較できるようにします。",
      ["zh-CN"] = "为许多仪器都测量的物理量（如光泽度 60°、雾影 C 或 DOI）各设一列，以便比较其数值。"
    },
    Category = "quantities",
    MetricIdPrefix = "Q_",
    ActiveByDefault = true,
    Execution = ExtensionExecution.OnRead
  };

  /// <summary>
  /// Gives each quantity that numeric metrics of the bundle belong to one column for its value and one for the metric the value comes from.
  /// </summary>
  public IReadOnlyList<ExtensionGroup> Declare( ExtensionBundle bundle, ExtensionConfiguration configuration )
  {
    // Unit and quantity travel with each metric id so that MembersIn can match members by them as
    // well as by id.
    var sources = bundle.Metrics.Where( metric => metric.IsNumeric ).Select( metric => (metric.MetricId, metric.Unit, metric.Quantity) ).ToList();
    var groups = new List<ExtensionGroup>();
    // Groups follow the catalogue's order, not the bundle's metric order.
    foreach ( var quantity in QuantityCatalogue.All )
    {
      // Only the bundle's numeric metrics are offered, so a text column of the same quantity never
      // becomes an input.
      var inputs = QuantityCatalogue.MembersIn( quantity, sources );
      // A quantity none of the bundle's metrics belong to adds no group and so no column.
      if ( inputs.Count == 0 ) continue;
      // Both metrics are virtual and share one group, so a row gets the value and the metric it
      // came from together, or neither.
      groups.Add( new ExtensionGroup( quantity.Id, inputs,
      [
        new ExtensionMetric( quantity.MetricId, quantity.Names, ExtensionDataType.Decimal, quantity.Unit, quantity.Decimals, quantity.Standard is null ? null : [quantity.Standard],
          $"The value of the first of {string.Join( ", ", inputs )} a row carries" ),
        new ExtensionMetric( quantity.SourceMetricId, quantity.Names.ToDictionary( name => name.Key, name => name.Key.StartsWith( "de", StringComparison.Ordinal ) ? $"{name.Value} Quelle" : $"{name.Value} source" ),
          ExtensionDataType.Text, CalculationMethod: "The metric the row's value of the quantity comes from" )
      ] ) );
    }

    // An empty list means the bundle has no metric of any catalogued quantity.
    return groups;
  }

  /// <summary>
  /// Runs per set. It completes synchronously and never observes the cancellation token.
  /// </summary>
  public Task<IReadOnlyDictionary<string, object?>> Compute( ExtensionInput input, CancellationToken cancellationToken )
  {
    // The group key is the quantity id set in Declare, so this looks the quantity back up to get
    // its output metric ids.
    var quantity = QuantityCatalogue.Find( input.Group.SourceKey );
    // Order matters: the first input metric with a finite number wins, so the order MembersIn
    // returns decides which instrument's value a row shows. NaN and infinities are skipped, so the
    // next metric is tried. If the group's key matches no quantity in the catalogue, no value is
    // ever returned and the row falls through to the empty result.
    foreach ( var metricId in input.Group.InputMetricIds )
      if ( quantity is not null && input.Measurement.GetValue( metricId ) is var value && value.ToNullableDouble() is { } number && double.IsFinite( number ) )
        return Task.FromResult<IReadOnlyDictionary<string, object?>>( new Dictionary<string, object?>
        {
          [quantity.MetricId] = number,
          [quantity.SourceMetricId] = metricId
        } );

    // The row has no value for the quantity: the dependent fields are empty.
    return Task.FromResult<IReadOnlyDictionary<string, object?>>( new Dictionary<string, object?>() );
  }
}
