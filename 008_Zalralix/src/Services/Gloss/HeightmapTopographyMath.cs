using Jalsavo.SolneLia.Business;
using static Jalsavo.SolneLia.Business.TopographyCalculations;

namespace Zalralix.Services.Gloss;

/// <summary>
/// Topography math for the Sa-style spatial parameters, band filtering and the
/// Abbott-Firestone curve. The calculations themselves live in
/// RilNetCalculations.Business.TopographyCalculations.
///
/// Everything works on the 0..1 normalized height raster, so the numbers are display units.
/// </summary>
public static class HeightmapTopographyMath
{
    /// <summary>Abbott-Firestone curve sample count.</summary>
    private const int CurveSamples = 200;

    /// <summary>Default primary (roughness) cutoff in mm.</summary>
    public const double DefaultCutoffMm = 2.5;

    /// <summary>Cutoff in mm that splits off the fine band.</summary>
    public const double FineCutoffMm = 0.5;

    /// <summary>Decimation cap per axis for the spatial parameters (bounds their runtime).</summary>
    private const int MaxSpatialDimension = 256;

    /// <summary>Decimation cap per axis for the band-filtered surface.</summary>
    private const int MaxBandDimension = 512;

    /// <summary>
    /// The (high-pass, low-pass) cutoffs in mm the band-filter presets resolve to for
    /// a given primary cutoff in mm: waviness = low only @cutoff; roughness = high only @cutoff;
    /// base = dual @<see cref="FineCutoffMm"/>..cutoff; fine = dual @<see cref="FineCutoffMm"/>..+inf.
    /// </summary>
    public static (double? HighPassMm, double? LowPassMm) PassBand(TopographyBand band, double cutoffMm) => band switch
    {
        TopographyBand.Waviness => (null, cutoffMm),
        TopographyBand.Roughness => (cutoffMm, null),
        TopographyBand.Base => (FineCutoffMm, cutoffMm),
        TopographyBand.Fine => (FineCutoffMm, null),
        _ => (null, null), // Full: no filtering
    };

    /// <summary>
    /// Band-passed variant of <paramref name="plot"/>, decimated to at most
    /// <see cref="MaxBandDimension"/> per axis, with <paramref name="cutoffMm"/> being
    /// the primary (roughness) cutoff. Null for <see cref="TopographyBand.Original"/> or when
    /// an axis can't be decimated down to a filterable size; callers fall back to the plot itself.
    /// </summary>
    public static GlossPlot3DData? BuildBandPlot(GlossPlot3DData? plot, TopographyBand band, double cutoffMm)
    {
        // Grids smaller than 8x8, or with fewer samples than Columns*Rows, are rejected before any
        // indexing.
        if (band == TopographyBand.Original || plot is null || plot.Columns < 8 || plot.Rows < 8
            || plot.HeightData.Length < plot.Columns * plot.Rows)
            return null;

        // The stride is ceil(longer side / 512); a 1300x900 grid gives stride 3 and 433x300
        // samples.
        var stride = Math.Max(1, (Math.Max(plot.Columns, plot.Rows) + MaxBandDimension - 1) / MaxBandDimension);
        var columns = plot.Columns / stride;
        var rows = plot.Rows / stride;
        // Decimating a very elongated grid can push the short axis under 8, so the check is
        // repeated after the stride is set.
        if (columns < 8 || rows < 8) return null;

        var height = new double[columns * rows];
        for (var row = 0; row < rows; row++)
            for (var col = 0; col < columns; col++)
                height[row * columns + col] = plot.HeightData[row * stride * plot.Columns + col * stride];

        // Leveling runs in place on the decimated copy before filtering; the caller's HeightData
        // is never changed.
        SurfaceCalculations.LevelSurface(height, columns, rows);

        // Only the X pixel size goes to the filter, and the cutoffs are given in mm, so they are
        // measured along X.
        var pixelX = plot.PixelSizeX * stride;
        var (highPass, lowPass) = PassBand(band, cutoffMm);
        // The filter can refuse this input and return null, which falls back the same way as Full.
        var filtered = TopographyCalculations.BandFilterSurface(height, columns, rows, pixelX, highPass, lowPass);
        if (filtered is null) return null;

        var output = new float[filtered.Length];
        for (var i = 0; i < filtered.Length; i++) output[i] = (float)filtered[i];

        return new GlossPlot3DData
        {
            Columns = columns,
            Rows = rows,
            HeightData = output,
            PixelSizeX = plot.PixelSizeX * stride,
            PixelSizeY = plot.PixelSizeY * stride,
        };
    }

    /// <summary>Sa-family parameter bundle for the labelled block, null when there is nothing to compute.</summary>
    public static SpatialParameters? ComputeSpatial(GlossPlot3DData? plot)
    {
        if (plot is null || plot.Columns < 8 || plot.Rows < 8
            || plot.HeightData.Length < plot.Columns * plot.Rows)
            return null;

        // The same decimation as BuildBandPlot, capped at 256 per side; 1300x900 gives stride 6
        // and 216x150 samples.
        var stride = Math.Max(1, (Math.Max(plot.Columns, plot.Rows) + MaxSpatialDimension - 1) / MaxSpatialDimension);
        var columns = plot.Columns / stride;
        var rows = plot.Rows / stride;
        if (columns < 8 || rows < 8) return null;

        var height = new double[columns * rows];
        for (var row = 0; row < rows; row++)
            for (var col = 0; col < columns; col++)
                height[row * columns + col] = plot.HeightData[row * stride * plot.Columns + col * stride];

        SurfaceCalculations.LevelSurface(height, columns, rows);
        // The pixel sizes are scaled by the stride so spatial lengths stay in physical units after
        // decimation.
        return TopographyCalculations.ComputeSpatialParameters(
            height, columns, rows, plot.PixelSizeX * stride, plot.PixelSizeY * stride, 0.2);
    }

    /// <summary>
    /// Abbott-Firestone curve plus its functional parameter set. Computed on a leveled
    /// copy so the caller's grid stays untouched. Null when there is nothing to compute.
    /// </summary>
    public static AbbottAnalysis? ComputeAbbott(GlossPlot3DData? plot)
    {
        // Only 2x2 is needed here, since this path does no decimation and no filtering.
        if (plot is null || plot.Columns < 2 || plot.Rows < 2
            || plot.HeightData.Length < plot.Columns * plot.Rows)
            return null;

        var height = new double[plot.Columns * plot.Rows];
        // Copying to double keeps LevelSurface from changing the caller's float grid.
        for (var i = 0; i < height.Length; i++) height[i] = plot.HeightData[i];
        SurfaceCalculations.LevelSurface(height, plot.Columns, plot.Rows);

        var parameters = TopographyCalculations.ComputeFunctionalParameters(height);
        if (parameters is null) return null;

        var curve = TopographyCalculations.MaterialRatioCurve(height, CurveSamples);
        var points = new GraphCoord[curve.Length];
        for (var i = 0; i < curve.Length; i++)
            points[i] = new GraphCoord(curve[i].Material * 100.0, curve[i].Height);

        return new AbbottAnalysis(points, parameters);
    }

    /// <summary>The Abbott-Firestone viewer's cutoff picker values in mm.</summary>
    public static readonly double[] CutoffOptionsMm = [0.8, 2.5, 8.0];
}
