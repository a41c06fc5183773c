using System;
using System.Threading.Tasks;
using Zalralix.Services.Gloss;

namespace Zalralix.Services;

/// <summary>
/// Outsourced fixed <see cref="HeightmapScale"/> values for the heightmap pictures, keyed by metric and
/// topography band. Entered in the chart dialogs, applied by every heightmap picture there is.
/// </summary>
public interface IHeightmapScaleService
{
    /// <summary>Raised with the metric of a saved scale, so a visible picture can rebuild itself.</summary>
    event Action<string> Changed;

    /// <summary>The fixed scale of a band, or null when that band shows its measurement's range.</summary>
    Task<HeightmapScale> GetFixed(string metricId, TopographyBand band);

    /// <summary>
    /// Stores a fixed scale; passing null removes it and falls back to the measurement's own range, without
    /// touching any other band.
    /// </summary>
    Task SetFixed(string metricId, TopographyBand band, HeightmapScale scale);
}
