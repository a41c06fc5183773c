/*
 * Converts the context's input image to grayscale and thresholds it into a 0/255 mask by Otsu,
 * adaptive or fixed mode. It reports the share of nonzero mask pixels and, where one exists, the
 * threshold used, then adds the mask to the context.
 */
using System;
using OpenCvSharp;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Segments the image into a binary mask by Otsu, adaptive or fixed thresholding and reports the covered area.
/// </summary>
[StepLayers(Input = LayerKind.Image, Output = LayerOutput.AddLayer, OutputKind = LayerKind.Mask, OutputName = "Threshold")]
public sealed class ThresholdStep : ImageLabStep
{
    public const string StepTypeId = "threshold";

    public override string TypeId => StepTypeId;

    public override string DisplayName => "Threshold";

    public override string Icon => "circle-half";

    public override bool IsSupported => OperatingSystem.IsWindows();

    [StepParameter("Dark features")]
    public bool DarkFeatures { get; set; }

    [StepParameter("Mode")]
    public ThresholdMode Mode { get; set; } = ThresholdMode.Otsu;

    [StepParameter("Threshold value", Min = 0, Max = 255)]
    [VisibleWhen("Mode", ThresholdMode.Fixed)]
    public int Value { get; set; } = 128;

    [StepParameter("Block size", Min = 3, Max = 255, Step = 2, HalfWidth = true)]
    [VisibleWhen("Mode", ThresholdMode.Adaptive)]
    public int AdaptiveBlockSize { get; set; } = 51;

    [StepParameter("Offset", Min = -50, Max = 50, HalfWidth = true)]
    [VisibleWhen("Mode", ThresholdMode.Adaptive)]
    public double AdaptiveOffset { get; set; } = 2;

    public override void Execute(StepContext context)
    {
        using Mat input = context.InputMat();
        using Mat gray = SegmentationMats.ToGray(input);
        // With DarkFeatures the inverse type is used, so pixels not above the threshold become 255
        // instead of those above it.
        ThresholdTypes type = DarkFeatures ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary;
        using var mask = new Mat();

        double usedValue;
        switch (Mode)
        {
            case ThresholdMode.Otsu:
                // Otsu ignores the passed 0 and returns the threshold it picked from the
                // histogram.
                usedValue = Cv2.Threshold(gray, mask, 0, 255, type | ThresholdTypes.Otsu);
                break;
            case ThresholdMode.Adaptive:
                Cv2.AdaptiveThreshold(gray, mask, 255, AdaptiveThresholdTypes.GaussianC,
                    type == ThresholdTypes.Binary ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv,
                    Math.Max(3, AdaptiveBlockSize) | 1, AdaptiveOffset);
                // Adaptive thresholding uses a local threshold per pixel, so NaN stands for no
                // single value and suppresses the threshold metric below.
                usedValue = double.NaN;
                break;
            default:
                // Fixed mode clamps the value into 0..255 and reports that clamped value.
                usedValue = Cv2.Threshold(gray, mask, Math.Clamp(Value, 0, 255), 255, type);
                break;
        }

        // Covered area is the percentage of nonzero mask pixels: 2,500 of 10,000 gives 25%.
        double coveredArea = Cv2.CountNonZero(mask) * 100.0 / (mask.Rows * mask.Cols);
        context.Report(new ImageLabMetric("threshold.coveredArea", "Covered area", coveredArea, "%", false));
        if (!double.IsNaN(usedValue))
            context.Report(new ImageLabMetric("threshold.usedValue", "Threshold value", usedValue, null, false));

        context.AddMat(null, mask, null);
    }
}
