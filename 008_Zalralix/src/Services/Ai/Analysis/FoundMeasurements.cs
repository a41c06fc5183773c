/*
 * Bundles a bundle id, the Matched and Checked counts, the column names and the MeasurementRow
 * rows into one positional record.
 */
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Analysis;

public sealed record FoundMeasurements(
    string BundleId,
    int Matched,
    int Checked,
    IReadOnlyList<string> Columns,
    IReadOnlyList<MeasurementRow> Rows);
