using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Exports a topography plot as an X3P file.
/// </summary>
public interface ITopographyExportService
{
    bool IsAvailable { get; }
    /// <summary>
    /// The result reports whether the export was written.
    /// </summary>
    Task<bool> ExportX3p(GlossPlot3DData plot, string unit, CompactMeasurement measurement, string metricId);

    /// <summary>The height map as X3P file content; null where this host cannot write X3P.</summary>
    byte[]? ToX3p(GlossPlot3DData plot, string unit, CompactMeasurement measurement, string metricId);
}
