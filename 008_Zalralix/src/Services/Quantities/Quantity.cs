using System.Text.Json.Serialization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services.Quantities;

/// <summary>One physical quantity as a normalised and analysable metric pair.</summary>
public sealed record Quantity(string Id, Dictionary<string, string> Names, string Unit, int? Decimals, string? Standard, string? Category, List<string> Members, List<string>? Units = null)
{
    /// <summary>The SI-normalised metric, <c>Q_&lt;Id&gt;</c> with the dots made underscores.</summary>
    public string MetricId => "Q_" + Id.Replace('.', '_');
    /// <summary>The metric of the same quantity exactly as the source recorded it.</summary>
    public string SourceMetricId => $"{MetricId}_Src";
    /// <summary>
    /// With no Units list, only the primary Unit is accepted. Both sides are normalised before
    /// comparing, so spelling variants that normalise alike match.
    /// </summary>
    public bool Accepts(string unit) => (Units ?? [Unit]).Any(accepted => QuantityCatalogue.NormaliseUnit(accepted) == QuantityCatalogue.NormaliseUnit(unit));
}
