/*
 * Finds and counts colored particles. The RGB24 input is converted to a BGR mat and passed to
 * ParticleAnalysis with one definition per configured color class and the two morphology kernel
 * sizes. For each class result it reports count, total area and mean area, plus a rejected-by-size
 * count when non-zero, and adds a contour overlay in that class's color. When ProduceMask is set,
 * the contours of every class are merged into one 255/0 mask layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Imaging.Business;
using Jalsavo.SolneLia.Imaging.Entities;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Segments an image into color classes (HSV ranges) and counts the particles of each class.
/// </summary>
[StepLayers(Input = LayerKind.Image, Output = LayerOutput.AddToPreceding, OutputKind = LayerKind.Mask, OutputName = "Particles")]
public sealed class ParticleCountStep : ImageLabStep
{
    public const string StepTypeId = "particle-count";
    public const string ColorClassesEditorKey = "particle-color-classes";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Particle count";
    public override string Icon => "chart-scatter";
    /// <summary>
    /// The step is offered only on Windows.
    /// </summary>
    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Color classes", Editor = StepParameterEditor.Custom,
        CustomEditor = ColorClassesEditorKey)]
    public List<ParticleColorClass> ColorClasses { get; set; } = new();

    /// <summary>
    /// Passed as the morphological opening kernel size.
    /// </summary>
    [StepParameter("Noise removal", Min = 0, Max = 15, HalfWidth = true, Order = -1)]
    public int NoiseRemovalKernel { get; set; }

    /// <summary>
    /// Passed as the morphological closing kernel size.
    /// </summary>
    [StepParameter("Fill holes", Min = 0, Max = 15, HalfWidth = true, Order = -1)]
    public int HoleFillKernel { get; set; }

    [StepParameter("Keep particles as a layer")]
    public bool ProduceMask { get; set; }

    public override void Execute(StepContext context)
    {
        // Definitions follow ColorClasses order. The loop below reads ColorClasses[index] for each
        // result, so it relies on the results arriving in the same order and count.
        var classes = ColorClasses.Select(colorClass => colorClass.ToDefinition()).ToList();
        using var bgr = Jalsavo.SolneLia.Imaging.Business.ImagingMats.FromRgb24(
            context.InputRgb24, context.Width, context.Height);
        var result = ParticleAnalysis.AnalyzeBgr(bgr, classes, new ParticleDetectionOptions
        {
            MorphologyOpenKernelSize = NoiseRemovalKernel,
            MorphologyCloseKernelSize = HoleFillKernel
        });

        // Computed once and applied to every total and mean area below, so all classes share one
        // unit.
        var areaFactor = AreaFactor(context, out var unit);
        // Tracks the metric key prefixes already used. Two classes whose names sanitize alike
        // would otherwise report under the same keys.
        var usedKeys = new HashSet<string>();
        for (var index = 0; index < result.Classes.Count; index++)
        {
            var classResult = result.Classes[index];
            var colorClass = ColorClasses[index];
            var key = "particles." + Sanitize(classResult.ClassName);
            var suffix = 2;
            // Two classes named "Red" and "red " both sanitize to "red", giving the prefixes
            // "particles.red" and then "particles.red-2". A third would get "-3".
            while (!usedKeys.Add(key))
            {
                key = $"particles.{Sanitize(classResult.ClassName)}-{suffix}";
                suffix++;
            }

            context.Report(new ImageLabMetric(key + ".count", classResult.ClassName + ": count", classResult.Count, null));
            context.Report(new ImageLabMetric(key + ".totalArea", classResult.ClassName + ": total area",
                classResult.TotalAreaPixels * areaFactor, unit));
            context.Report(new ImageLabMetric(key + ".meanArea", classResult.ClassName + ": mean area",
                classResult.MeanAreaPixels * areaFactor, unit));
            // The rejected count is reported only when the size limits actually dropped particles.
            if (classResult.RejectedByAreaCount > 0)
            {
                context.Report(new ImageLabMetric(key + ".rejected", classResult.ClassName + ": rejected by size",
                    classResult.RejectedByAreaCount, null));
            }

            // The overlay label carries the accepted count, e.g. "Red (12)".
            context.AddOverlay(new ImageLabOverlay($"{classResult.ClassName} ({classResult.Count})",
                colorClass.OverlayColor, classResult.Particles.Select(particle => particle.Contour).ToList()));
        }

        if (ProduceMask)
        {
            var allParticles = result.Classes
                .SelectMany(classResult => classResult.Particles.Select(particle => particle.Contour))
                .ToList();
            // MaskFromPolygons skips contours with fewer than 3 points and fills the rest with 255
            // on a zeroed Width×Height grid.
            context.AddMask(values: SegmentationMats.MaskFromPolygons(allParticles, context.Width, context.Height));
        }
    }

    private static double AreaFactor(StepContext context, out string unit)
    {
        // Both per-pixel scales must be present; if either is null, areas stay in pixels. Example:
        // 0.01 mm × 0.01 mm gives 0.0001 mm² per pixel, so 500 px reports as 0.05 mm².
        if (context is { MillimetersPerPixelX: { } factorX, MillimetersPerPixelY: { } factorY })
        {
            unit = "mm²";
            return factorX * factorY;
        }

        unit = "px";
        return 1d;
    }

    private static string Sanitize(string name)
    {
        // Each character that is not a letter or digit becomes '-', e.g. " Blue Dots!" →
        // "blue-dots-".
        return new string(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
    }
}
