/*
 * Bundles everything an import yields: per-measurement results, the measurement tuples, metrics
 * and reference definitions. The public constructor starts every list empty. The copy constructor
 * assigns the same list instances, so a copy and its original share their lists.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;
using Schema;

namespace Jalsavo.Sdk.Porter.Business;

public record ImportPayload
{
    protected ImportPayload(ImportPayload original)
    {
        Results = original.Results;
        Measurements = original.Measurements;
        Metrics = original.Metrics;
        References = original.References;
    }

    public ImportPayload()
    {
        // Empty collection expressions keep each list non-null for a payload that is built without
        // an object initializer.
        Results = [];
        Measurements = [];
        Metrics = [];
        References = [];
    }

    public IReadOnlyList<ImportResult> Results { get; init; }
    public IReadOnlyList<MeasurementComponentMetaTuple> Measurements { get; init; }
    public IReadOnlyList<Metric> Metrics { get; init; }
    public IReadOnlyList<ReferenceDefinition> References { get; init; }
}
