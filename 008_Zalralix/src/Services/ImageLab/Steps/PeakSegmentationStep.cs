/*
 * Segments the peaks of a heightmap held as raw height values. SegmentPeaks receives the grid,
 * pixel spacing, smoothing kernel and clamped prominence. Its whole-grid peak count, density,
 * curvature and mean feature area and height are reported first. An optional mask then filters the
 * feature outlines by centroid before they are drawn. A square marker is then drawn at each peak
 * apex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Entities;
using Jalsavo.SolneLia.Imaging.Business;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Delineates peaks of a heightmap by segmentation, outlining them as overlays and
/// reporting peak density (Spd), peak curvature (Spc) and mean feature height/area.
/// </summary>
public sealed class PeakSegmentationStep : ImageLabStep
{
    public const string StepTypeId = "peak-segmentation";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Peak segmentation";
    public override string Icon => "mountain-snow";
    public override bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Starting at 3 with a step of 2 keeps the editor's kernel sizes odd.
    /// </summary>
    [StepParameter("Smoothing", Min = 3, Max = 31, Step = 2, HalfWidth = true)]
    public int SmoothingKernel { get; set; } = 5;

    [StepParameter("Min. prominence", Min = 0, Max = 1, Step = 0.05, HalfWidth = true)]
    public double MinProminence { get; set; } = 0.1;

    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask, Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    public override void Execute(StepContext context)
    {
        // Image-only sources have no raw heights, so the step warns and adds nothing.
        if (context.InputValues is null)
        {
            context.Warn("Peak segmentation requires a heightmap source with raw height values.");
            return;
        }

        // A missing scale falls back to 0.005 mm per pixel on that axis, so density and area
        // values assume that spacing. MinProminence is clamped here because the property setter
        // accepts values outside 0–1.
        var result = PeakSegmentation.SegmentPeaks(context.InputValues, context.Width, context.Height,
            context.MillimetersPerPixelX ?? 0.005,
            context.MillimetersPerPixelY ?? 0.005,
            SmoothingKernel, Math.Clamp(MinProminence, 0, 1));
        // A null result ends the step with a warning, before any metric is reported.
        if (result is null)
        {
            context.Warn("Peak segmentation found no peaks (flat surface or invalid grid).");
            return;
        }

        // These five metrics come from the whole grid even when a region is chosen.
        context.Report(new ImageLabMetric("topo.peakCount", "Peak count", result.PeakCount, null));
        context.Report(new ImageLabMetric("topo.spd", "Spd (peak density)", result.PeakDensity, "1/mm²"));
        context.Report(new ImageLabMetric("topo.spc", "Spc (peak curvature)", result.MeanPeakCurvature, "1/µm"));
        context.Report(new ImageLabMetric("topo.meanFeatureArea", "Mean feature area", result.MeanFeatureArea, "mm²"));
        context.Report(new ImageLabMetric("topo.meanFeatureHeight", "Mean peak height", result.MeanFeatureHeight));

        // when “restrict to” is set, only peaks inside the chosen mask count (centroid test)
        var region = context.Region(Region);
        // StepRegions.Contains returns true for a null region or an empty outline, so without a
        // region every boundary is kept.
        var boundaries = result.Boundaries
            .Where(outline => StepRegions.Contains(region, outline)).ToList();
        // Reported only when a non-empty region actually excluded some outlines. Otherwise the
        // value would equal the peak count.
        if (region is { IsEmpty: false } && boundaries.Count != result.Boundaries.Count)
        {
            context.Report("topo.peaksInRegion", "Peaks inside the region", boundaries.Count);
        }

        if (boundaries.Count > 0)
        {
            context.AddOverlay(new ImageLabOverlay("Features", "#7ec8e3", boundaries));
        }

        // Apex markers are built from result.Peaks, which the region filter above does not touch.
        if (result.Peaks.Count > 0)
        {
            // peak apexes marked with tiny 3 px squares
            var apexes = result.Peaks.Select(peak => (IReadOnlyList<PointInt>)new[]
            {
                new PointInt(peak.X - 1, peak.Y - 1), new PointInt(peak.X + 1, peak.Y - 1),
                new PointInt(peak.X + 1, peak.Y + 1), new PointInt(peak.X - 1, peak.Y + 1)
            }).ToList();
            // Each marker is a 4-corner square spanning ±1 px. Example: a peak at (10,20) gives
            // (9,19), (11,19), (11,21), (9,21).
            context.AddOverlay(new ImageLabOverlay("Peaks", "#ff9f0a", apexes));
        }
    }
}
