/*
 * Detects pores in a heightmap, meaning patches deeper than DepthFactor times Sq and no larger
 * than MaxAreaMm2, using PitDetection. The step needs raw height values and uses 0.005 mm per
 * pixel for any missing scale. An optional mask keeps only pores whose contour centroid lies
 * inside it. Only the reported count and the overlay follow that filter.
 */
using System;
using System.Linq;
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Imaging.Business;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Detects pores of a heightmap — patches more than `DepthFactor` × Sq below the surface —
/// and reports the pore count, density, mean depth and mean area.
/// </summary>
public sealed class PitDetectionStep : ImageLabStep
{
    public const string StepTypeId = "pit-detection";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Pore detection";
    public override string Icon => "circle-dot";
    public override bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// With the editor range of 0.5–10, a factor of 2 marks depths below twice the surface's Sq.
    /// </summary>
    [StepParameter("Depth factor (× Sq)", Min = 0.5, Max = 10, Step = 0.5, HalfWidth = true)]
    public double DepthFactor { get; set; } = 2;

    [StepParameter("Max. area [mm²]", Min = 0.001, Max = 10, Step = 0.01, HalfWidth = true)]
    public double MaxAreaMm2 { get; set; } = 0.05;

    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask, Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    public override void Execute(StepContext context)
    {
        if (context.InputValues is null)
        {
            context.Warn("Pore detection requires a heightmap source with raw height values.");
            return;
        }

        // Without calibration both axes fall back to 0.005 mm, so MaxAreaMm2 and the density are
        // measured against that spacing.
        var result = PitDetection.DetectPits(context.InputValues, context.Width, context.Height,
            context.MillimetersPerPixelX ?? 0.005,
            context.MillimetersPerPixelY ?? 0.005,
            DepthFactor, MaxAreaMm2);
        // A null result means no usable grid. The step warns and reports nothing.
        if (result is null)
        {
            context.Warn("Pore detection needs a non-flat heightmap grid.");
            return;
        }

        // when “restrict to” is set, only pores whose centroid lies inside the chosen mask count
        var region = context.Region(Region);
        var contours = result.Contours
            .Where(outline => StepRegions.Contains(region, outline)).ToList();
        // Restricted is true only when a non-empty region removed at least one contour.
        var restricted = region is { IsEmpty: false } && contours.Count != result.Contours.Count;

        // Example: 8 pores with 5 centroids inside the region report a count of 5. Density, mean
        // depth and mean area stay whole-grid values.
        context.Report(new ImageLabMetric("pores.count", "Pore count", restricted ? contours.Count : result.PitCount, null));
        context.Report(new ImageLabMetric("pores.density", "Pore density", result.PitDensity, "1/mm²"));
        context.Report(new ImageLabMetric("pores.meanDepth", "Mean pore depth", result.MeanDepth));
        context.Report(new ImageLabMetric("pores.meanArea", "Mean pore area", result.MeanArea, "mm²"));
        // The overlay is added only when at least one pore remains after filtering.
        if (contours.Count > 0)
        {
            context.AddOverlay(new ImageLabOverlay("Pores", "#ff5252", contours));
        }
    }
}
