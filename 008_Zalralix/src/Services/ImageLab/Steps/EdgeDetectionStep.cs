/*
 * Converts the input to grey, runs Canny edge detection with the two configured thresholds,
 * reports the share of edge pixels, and adds the binary edge map as a new layer.
 */
using System;
using OpenCvSharp;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Canny edge detection. Produces a 1-channel edge map as an additional layer, with the edge density
/// reported as a metric.
/// </summary>
[StepLayers(Input = LayerKind.Image, OutputKind = LayerKind.Mask, Output = LayerOutput.AddLayer, OutputName = "Edges")]
public sealed class EdgeDetectionStep : ImageLabStep
{
    public const string StepTypeId = "edge-detection";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Edge detection";
    public override string Icon => "spline";
    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Lower threshold", Min = 0, Max = 500, HalfWidth = true)]
    public double LowerThreshold { get; set; } = 50;

    [StepParameter("Upper threshold", Min = 0, Max = 500, HalfWidth = true)]
    public double UpperThreshold { get; set; } = 150;

    public override void Execute(StepContext context)
    {
        using var input = context.InputMat();
        using var gray = SegmentationMats.ToGray(input);
        using var edges = new Mat();
        // Gradients above UpperThreshold start edges, and gradients above LowerThreshold only
        // extend them; the output holds 255 on edges and 0 elsewhere.
        Cv2.Canny(gray, edges, LowerThreshold, UpperThreshold);

        var edgePixels = Cv2.CountNonZero(edges);
        // Edge pixels over all pixels, as a percentage: 2,000 edge pixels in a 200×100 image give
        // 10%.
        context.Report(new ImageLabMetric("edges.density", "Edge density", edgePixels * 100.0 / (edges.Rows * edges.Cols), "%"));

        context.AddMat(null, edges);
    }
}
