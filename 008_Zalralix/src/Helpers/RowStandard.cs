namespace Zalralix.Helpers;

using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using System;
using System.Threading.Tasks;

/// <summary>The standard a spreadsheet row is read against: the measurement it was matched through, named by the tolerance that carried the match rather than by the row's own name.</summary>
public sealed record RowStandard(string Name, CompactMeasurement Measurement)
{
    /// <summary>The standard's fixed grey, in every table and under any theme.</summary>
    public const string Colour = "#9aa0a6";

    /// <summary>The standard of <paramref name="row" />, or null when it has none or is its own standard. The copy the table already holds is preferred; otherwise the measurement is read from the store.</summary>
    public static async Task<RowStandard> Of(IDataTableService table, CompactMeasurement row)
    {
        // A row without an identifier has no standard and the table is not asked.
        ReferenceTolerance reference = row?.Identifier != null ? table.ComparedReference(row) : null;
        string identifier = reference?.MeasurementId;
        // A row matched against itself has no standard.
        CompactMeasurement measurement = identifier is null || identifier == row.Identifier ? null
            : table.ReferenceMeasurement(reference) ?? await table.GetMeasurement(identifier);

        // The name comes from the tolerance, and a measurement read without an identifier counts
        // as none.
        return measurement?.Identifier is null ? null : new RowStandard(reference.Name, measurement);
    }
}
