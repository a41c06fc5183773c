/*
 * Measures the particles in an RGB image and reports count, density, coverage, size distribution,
 * shape fractions, brightness, spatial pattern, histograms and a contour overlay. Execute first
 * blanks out anything outside an optional mask layer. It then hands the image and the step's
 * parameters to ParticleCharacterization.AnalyzeBgr. It then turns the returned per-particle
 * features into metrics through ParticleStatistics. ResolveUnits picks one UnitContext per run,
 * and every length, area and density metric is scaled through it, while shape, brightness and
 * coverage values stay unitless.
 */
using OpenCvSharp;
using Jalsavo.SolneLia.Business.Particles;
using Jalsavo.SolneLia.Imaging.Business;
using Jalsavo.SolneLia.Imaging.Entities;
using Jalsavo.SolneLia.Imaging.Models;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Counts, sizes and classifies particles with the RIL.NET particle pipeline, reporting a full
/// morphology + distribution characterisation: count, a size distribution (D10/D50/D90, CV,
/// span), shape descriptors (circularity, solidity, aspect ratio) with round/elongated/angular
/// fractions, brightness statistics and a histogram. When the input is already binary, the
/// analysis reuses it as the particle mask and the threshold/watershed stages are skipped.
/// </summary>
public sealed class ParticleCharacterizationStep : ImageLabStep
{
    /// <summary>
    /// Returned by TypeId so the step type can be named without creating an instance.
    /// </summary>
    public const string StepTypeId = "particle-characterization";

    /// <summary>
    /// Per-run scaling: LengthFactor and AreaFactor multiply pixel lengths and pixel areas,
    /// FieldArea is the image area in the unit under DensityUnit, and Length/Area are the matching
    /// labels.
    /// </summary>
    private sealed record UnitContext(double LengthFactor, string Length, double AreaFactor, string Area, double FieldArea,
        string DensityUnit);

    public override string TypeId => StepTypeId;

    public override string DisplayName => "Particle morphology & distribution";

    public override string Icon => "chart-pie";

    /// <summary>
    /// The step is reported as unsupported on any operating system other than Windows.
    /// </summary>
    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Bright particles")]
    public bool ForegroundIsBright { get; set; } = true;

    [StepParameter("Automatic threshold (Otsu)", Order = -2)]
    public bool UseOtsu { get; set; } = true;

    [StepParameter("Threshold value", Min = 0, Max = 255, Order = -1)]
    [VisibleWhen(nameof(UseOtsu), false)]
    public int ManualThreshold { get; set; } = 128;

    [StepParameter("Blur kernel", Min = 0, Max = 31, Step = 2)]
    public int BlurKernelSize { get; set; } = 3;

    [StepParameter("Split touching (watershed)")]
    public bool UseWatershed { get; set; } = true;

    [StepParameter("Separation strength", Min = 0.05, Max = 0.95, Step = 0.05)]
    [VisibleWhen(nameof(UseWatershed), true)]
    public double WatershedStrength { get; set; } = 0.4;

    [StepParameter("Min size (px)", HalfWidth = true, Min = 0)]
    public double MinAreaPixels { get; set; } = 20;

    [StepParameter("Round if circularity ≥", HalfWidth = true, Min = 0, Max = 1, Step = 0.05)]
    public double RoundCircularityMin { get; set; } = 0.85;

    [StepParameter("Elongated if aspect ≥", HalfWidth = true, Min = 1, Max = 20, Step = 0.5)]
    public double ElongatedAspectMin { get; set; } = 2;

    [StepParameter("Angular if solidity <", Min = 0, Max = 1, Step = 0.01)]
    public double AngularSolidityMax { get; set; } = 0.92;

    /// <summary>
    /// Null is passed through unchanged to the analysis options; the editor shows ∞ when it is
    /// unset.
    /// </summary>
    [StepParameter("Max size (px)", HalfWidth = true, Min = 0, Placeholder = "∞")]
    public double? MaxAreaPixels { get; set; }

    [StepParameter("Overlay color", Editor = StepParameterEditor.Color)]
    public string OverlayColor { get; set; } = "#22c55e";

    [StepParameter("Histogram bins", Min = 5, Max = 100)]
    public int HistogramBins { get; set; } = 20;

    /// <summary>
    /// Resolved through context.Region at run time; a null or empty result leaves the whole image
    /// in the analysis.
    /// </summary>
    [StepParameter("Restrict to", Layers = LayerKind.Mask, Editor = StepParameterEditor.Layer, Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    public override void Execute(StepContext context)
    {
        using var input = ImagingMats.FromRgb24(context.InputRgb24, context.Width, context.Height);

        var region = context.Region(Region);
        if (region is not null && !region.IsEmpty)
        {
            // Paint everything outside the region as background so only it is analysed.
            using var manual = region.ToMat(context.Height);
            // The fill uses the inverted region mask, so only pixels outside the region change,
            // and it picks the background polarity: black when particles are bright, white when
            // they are dark. This must run before AnalyzeBgr, which reads the modified input.
            input.SetTo(ForegroundIsBright ? Scalar.All(0) : Scalar.All(255), ~manual);
        }

        // An input that is already binary is reused as the mask instead of re-thresholding.
        var result = ParticleCharacterization.AnalyzeBgr(input, new ParticleCharacterizationOptions
        {
            ForegroundIsBright = ForegroundIsBright,
            UseOtsu = UseOtsu,
            ManualThreshold = ManualThreshold,
            BlurKernelSize = BlurKernelSize,
            UseWatershed = UseWatershed,
            WatershedStrength = WatershedStrength,
            MinAreaPixels = MinAreaPixels,
            MaxAreaPixels = MaxAreaPixels
        });
        // Checked once after the costly analysis and before any metric is reported, so a cancelled
        // run reports nothing.
        context.CancellationToken.ThrowIfCancellationRequested();

        var particles = result.Particles;
        // Returning here keeps every statistic below from being computed over an empty list; only
        // the zero count and a hint are reported.
        if (particles.Count == 0)
        {
            context.Report(new ImageLabMetric("particles.count", "Particle count", 0));
            context.Warn("No particles detected — adjust the threshold, polarity or size filters.");
            return;
        }

        // Convert pixel measurements into the finest readable unit (µm or mm) when the image is
        // calibrated, otherwise reporting pixels.
        var units = ResolveUnits(context, particles);

        // Diameters in the chosen unit, e.g. 12 px at LengthFactor 2.5 µm/px gives 30 µm; the size
        // histogram and D-values reuse this list.
        var diameters = particles.Select(p => p.EquivalentDiameterPixels * units.LengthFactor).ToList();
        var sizeStats = ParticleStatistics.Summarize(diameters);
        // Kept in pixels: coverage divides it by the pixel count of the image, and mean area
        // converts it afterwards.
        var totalArea = particles.Sum(p => p.AreaPixels);

        // ---- Count, density & coverage.
        context.Report(new ImageLabMetric("particles.count", "Particle count", particles.Count));
        // Example uncalibrated: a 1000×1000 image has FieldArea 1 Mpx, so 50 particles give 50
        // /Mpx.
        context.Report(new ImageLabMetric("particles.numberDensity", "Number density", particles.Count / units.FieldArea, units.DensityUnit));
        // The double cast keeps Width*Height from overflowing int; e.g. 5000 particle pixels in a
        // 1000×500 image give 1%.
        context.Report(new ImageLabMetric("particles.areaCoverage", "Area coverage", totalArea * 100.0 / ((double)context.Width * context.Height), "%"));

        // ---- Size distribution.
        context.Report(new ImageLabMetric("size.d10", "Diameter D10", sizeStats.D10, units.Length));
        context.Report(new ImageLabMetric("size.d50", "Diameter D50 (median)", sizeStats.D50, units.Length));
        context.Report(new ImageLabMetric("size.d90", "Diameter D90", sizeStats.D90, units.Length));
        context.Report(new ImageLabMetric("size.mean", "Mean diameter", sizeStats.Mean, units.Length));
        // CV comes back as a fraction and is shown as a percentage.
        context.Report(new ImageLabMetric("size.cv", "Diameter CV", sizeStats.Cv * 100.0, "%"));
        context.Report(new ImageLabMetric("size.span", "Size span (D90−D10)/D50", sizeStats.Span));      // unitless ratio
        // Mean pixel area scaled by the area factor; with 0.004 mm square pixels, 100 px² becomes
        // 1600 µm².
        context.Report(new ImageLabMetric("size.meanArea", "Mean area", totalArea / particles.Count * units.AreaFactor, units.Area));

        // Weights are pixel areas, so larger particles pull this diameter above the plain mean.
        var areaWeightedDiameter = ParticleStatistics.WeightedMean(diameters, particles.Select(p => p.AreaPixels).ToList());
        context.Report(new ImageLabMetric("size.areaWeightedDiameter", "Area-weighted diameter", areaWeightedDiameter, units.Length));

        // ---- Shape descriptors.
        var circularity = ParticleStatistics.Summarize(particles.Select(p => p.Circularity).ToList());
        var aspect = ParticleStatistics.Summarize(particles.Select(p => p.AspectRatio).ToList());
        var solidity = ParticleStatistics.Summarize(particles.Select(p => p.Solidity).ToList());
        // The three classes are counted independently, so one particle can be both round and
        // angular, and the fractions need not sum to 100%. Round and elongated use ≥, while
        // angular uses a strict <.
        var roundCount = particles.Count(p => p.Circularity >= RoundCircularityMin);
        var elongatedCount = particles.Count(p => p.AspectRatio >= ElongatedAspectMin);
        var angularCount = particles.Count(p => p.Solidity < AngularSolidityMax);

        context.Report(new ImageLabMetric("shape.meanCircularity", "Mean circularity", circularity.Mean));
        context.Report(new ImageLabMetric("shape.meanAspect", "Mean aspect ratio", aspect.Mean));
        context.Report(new ImageLabMetric("shape.meanSolidity", "Mean solidity", solidity.Mean));
        context.Report(new ImageLabMetric("shape.fractionRound", "Round fraction", roundCount * 100.0 / particles.Count, "%"));
        context.Report(new ImageLabMetric("shape.fractionElongated", "Elongated fraction", elongatedCount * 100.0 / particles.Count, "%"));
        context.Report(new ImageLabMetric("shape.fractionAngular", "Angular fraction", angularCount * 100.0 / particles.Count, "%"));

        // ---- Brightness.
        var brightness = ParticleStatistics.Summarize(particles.Select(p => p.MeanBrightness).ToList());
        context.Report(new ImageLabMetric("brightness.mean", "Mean particle brightness", brightness.Mean));
        context.Report(new ImageLabMetric("brightness.cv", "Brightness CV", brightness.Cv * 100.0, "%"));
        // A NaN background brightness means none was measured, so contrast is omitted; a positive
        // contrast means particles are brighter than background.
        if (!double.IsNaN(result.BackgroundMeanBrightness))
        {
            context.Report(new ImageLabMetric("brightness.contrast", "Particle−background contrast", brightness.Mean - result.BackgroundMeanBrightness));
        }

        // ---- Spatial distribution.
        var spatial = ParticleStatistics.AnalyzeSpatial(particles.Select(p => p.Centroid).ToList(), context.Width, context.Height);
        if (spatial is not null)
        {
            context.Report(new ImageLabMetric("spatial.meanNearestNeighbor", "Mean nearest-neighbour distance", spatial.MeanNearestNeighborPixels * units.LengthFactor, units.Length));
            context.Report(new ImageLabMetric("spatial.clarkEvans", "Clark-Evans index (R)", spatial.ClarkEvansIndex));
            // The pattern note goes through Warn even when it only describes the result.
            context.Warn(SpatialPatternNote(spatial));
        }

        if (result.UsedExistingMask)
        {
            context.Warn("Input was already binary — reused as the particle mask (threshold/watershed skipped).");
        }

        // ---- Histograms.
        var bins = Math.Clamp(HistogramBins, 4, 100);
        // Only the size histogram carries a unit; the other three pass an empty unit because their
        // values are ratios or raw brightness.
        AddHistogram(context, "hist.size", "Size (diameter)", units.Length, diameters, bins);
        AddHistogram(context, "hist.brightness", "Brightness", "", particles.Select(p => p.MeanBrightness).ToList(), bins);
        AddHistogram(context, "hist.circularity", "Circularity", "", particles.Select(p => p.Circularity).ToList(), bins);
        AddHistogram(context, "hist.aspect", "Aspect ratio", "", particles.Select(p => p.AspectRatio).ToList(), bins);

        // ---- Particle contours.
        context.AddOverlay(new ImageLabOverlay($"Particles ({particles.Count})", OverlayColor, particles.Select(p => p.Contour).ToList()));
    }

    /// <summary>
    /// Bins the values through ParticleStatistics.Histogram and forwards its edges and counts
    /// unchanged under the given id, label and unit.
    /// </summary>
    private static void AddHistogram(StepContext context, string id, string label, string unit, IReadOnlyList<double> values, int bins)
    {
        var histogram = ParticleStatistics.Histogram(values, bins);
        context.AddHistogram(new ImageLabHistogram(id, label, unit, histogram.Edges, histogram.Counts));
    }

    /// <summary>
    /// Any pattern other than Clustered or Uniform falls through to the random text; R is shown to
    /// two decimals.
    /// </summary>
    private static string SpatialPatternNote(ParticleStatistics.SpatialSummary spatial)
        => spatial.Pattern switch
        {
            ParticleStatistics.SpatialPattern.Clustered => $"Spatial pattern: clustered (R={spatial.ClarkEvansIndex:0.00}) — particles aggregate.",
            ParticleStatistics.SpatialPattern.Uniform => $"Spatial pattern: uniform (R={spatial.ClarkEvansIndex:0.00}) — particles are evenly spaced.",
            _ => $"Spatial pattern: random (R={spatial.ClarkEvansIndex:0.00}).",
        };

    /// <summary>
    /// Builds the scaling used for every reported length, area and density in this run.
    /// </summary>
    private static UnitContext ResolveUnits(StepContext context, IReadOnlyList<ParticleFeature> particles)
    {
        // Calibrated image: choose µm or mm from the typical (median) particle size.
        if (context is { MillimetersPerPixelX: { } mmX, MillimetersPerPixelY: { } mmY } && mmX > 0 && mmY > 0)
        {
            // The geometric mean of the two axis scales gives one isotropic length scale; e.g.
            // 0.002 and 0.008 mm/px give sqrt(0.000016) = 0.004 mm, i.e. 4 µm per pixel.
            var umPerPixel = Math.Sqrt(mmX * mmY) * 1000.0;
            // Despite its name, this holds the median diameter in micrometres, because each
            // diameter has already been multiplied by umPerPixel.
            var medianDiameterPixels = ParticleStatistics.Summarize(particles.Select(p => p.EquivalentDiameterPixels * umPerPixel).ToList()).D50;
            // The field area uses the two axis scales separately rather than the averaged one, and
            // it stays in mm² in both branches.
            var fieldAreaMm2 = (double)context.Width * context.Height * mmX * mmY;

            // A median of at least 1000 µm (1 mm) switches to millimetres; e.g. a 1500 µm median
            // at 4 µm/px gives LengthFactor 0.004 mm/px and AreaFactor mmX*mmY mm² per pixel.
            return medianDiameterPixels >= 1000.0
                ? new UnitContext(umPerPixel / 1000.0, "mm", mmX * mmY, "mm²", fieldAreaMm2, "1/mm²")
                : new UnitContext(umPerPixel, "µm", mmX * mmY * 1e6, "µm²", fieldAreaMm2, "1/mm²");
        }

        // Uncalibrated fallback: factors of 1 keep pixel units, and the field area is expressed in
        // megapixels, e.g. 2000×1500 gives 3 Mpx.
        return new UnitContext(1, "px", 1, "px²", (double)context.Width * context.Height / 1e6, "1/Mpx");
    }
}
