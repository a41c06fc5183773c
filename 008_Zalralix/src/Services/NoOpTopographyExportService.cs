/*
 * Reports topography export as unavailable: IsAvailable is false, X3P export resolves to false and
 * conversion returns null, whatever arguments are passed.
 */
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

public sealed class NoOpTopographyExportService : ITopographyExportService
{
    public bool IsAvailable => false;

    public Task<bool> ExportX3p(GlossPlot3DData plot, string unit, CompactMeasurement measurement, string metricId)
        => Task.FromResult(false);

    public byte[]? ToX3p(GlossPlot3DData plot, string unit, CompactMeasurement measurement, string metricId) => null;
}
