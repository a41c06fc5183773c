using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Computes the result graphs of a measurement, ported from the default Angular <c>graphs.service</c>.
/// </summary>
public interface IGraphService
{
    /// <summary>
    /// The haze light-source epsilon histograms of a measurement, one per light source. <c>null</c> when the
    /// measurement carries none.
    /// </summary>
    Graphs CalculateAesthetixHistogramDataFromRaw(CompactMeasurement measurement);

    /// <summary>
    /// The interactive gloss heightmap graph ported from the default Angular client's
    /// <c>MeasurementGraphComponent</c>: a 2d Reflow heightmap with a draggable indicator, its slice dock,
    /// zoomable HDR image and the five gloss axes.
    /// </summary>
    /// <param name="indicatorPixelX">The indicator position in heightmap pixels.</param>
    /// <param name="horizontalSlice">True for a horizontal slice, false for a vertical one.</param>
    /// <param name="includeHdrImage">
    /// The two picture uploads cost far more than the chart itself, so polls that only follow the indicator
    /// ask for the chart alone and keep the pictures of the previous snapshot.
    /// </param>
    /// <param name="plot">
    /// The 3d plot of the heightmap, optional. When present the snapshot also carries a pitch/roll/zoom
    /// camera state and two extra indicator lines on the camera object, like the Angular client's
    /// <c>gloss-height-plot.service</c>.
    /// </param>
    /// <param name="palette">The shared heightmap colour palette of the client side <c>HeightmapRenderer</c>.</param>
    /// <param name="freeLine">
    /// The user drawn Free Line endpoints in heightmap pixels, superseding the axis aligned slice. Only the
    /// 2d Reflow Heightmap chart knows a Free Line, the 3d plot builds its own reading line.
    /// </param>
    HeightmapGraphSnapshot BuildGlossInteractiveGraph(CompactMeasurement measurement, double hdrImageModifier,
        int indicatorPixelX, int indicatorPixelY, bool horizontalSlice, bool includeHdrImage = true, GlossPlot3DData plot = null,
        HeightmapPalette palette = HeightmapPalette.GreyScale, (GlossPoint2d start, GlossPoint2d end)? freeLine = null);

    /// <summary>
    /// The interactive topography heightmap graph ported from the default Angular client's
    /// <c>MeasurementGraphComponent</c>, the texture equivalent of <see cref="BuildGlossInteractiveGraph"/>.
    /// </summary>
    /// <param name="includeImage">The picture uploads cost far more than the chart itself, polls skip them.</param>
    /// <param name="colorRange">
    /// Switches the heightmap picture to the adjustable falsecolor scale. <c>null</c> keeps the range of the
    /// measurement's data.
    /// </param>
    HeightmapGraphSnapshot BuildTextureInteractiveGraph(CompactMeasurement measurement,
        int indicatorPixelX, int indicatorPixelY, bool horizontalSlice, bool includeImage = true, GlossPlot3DData plot = null,
        HeightmapPalette palette = HeightmapPalette.GreyScale, (GlossPoint2d start, GlossPoint2d end)? freeLine = null,
        (float lo, float hi)? colorRange = null);

    /// <summary>
    /// Two gloss heightmaps side by side on one shared scale, as one PNG, ported from MetrView 2's
    /// HeightmapCompareDisplay.
    /// </summary>
    /// <param name="sharedMin">
    /// Fixes the lower end of the shared scale, for instance to a user transferred range so the comparison
    /// can be balanced to it. Null keeps the scale of the pair itself.
    /// </param>
    /// <param name="sharedMax">The upper end of the shared scale, together with <paramref name="sharedMin"/>.</param>
    byte[] BuildHeightmapComparePng(CompactMeasurement measurement, GlossPlot3DData plot, bool useHdr, HeightmapPalette palette,
        float? sharedMin = null, float? sharedMax = null);
}
