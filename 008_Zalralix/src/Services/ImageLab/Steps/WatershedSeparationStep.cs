using System.ComponentModel;
using System.Text.Json.Serialization;
using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Splits merged objects apart by flooding out from each object's thickest part
/// (its distance-transform peak) under a watershed. The threshold sets how much of
/// an object counts as core; the strip between the cores and the background is left
/// to the flood, and the lines where two floods meet are carved away.
/// </summary>
public sealed class WatershedSeparationStep : MatTransformStep
{
    /// <summary>The step's type id.</summary>
    public const string StepTypeId = "watershed-separation";

    /// <summary>How much of each object, by distance from its edge, counts as core.</summary>
    [StepParameter("Separation strength", Min = 0.05, Max = 0.95, Step = 0.05)]
    public double SeparationStrength { get; set; } = 0.4;

    /// <inheritdoc />
    public override string TypeId => StepTypeId;

    /// <inheritdoc />
    public override string DisplayName => "Watershed separation";

    /// <inheritdoc />
    public override string Icon => "split";

    /// <inheritdoc />
    protected override void Transform(Mat bgr, StepContext context)
    {
        using Mat binary = new();
        Cv2.CvtColor(bgr, binary, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(binary, binary, 127, 255, ThresholdTypes.Binary);

        using Mat distance = new();
        Cv2.DistanceTransform(binary, distance, DistanceTypes.L2, DistanceTransformMasks.Mask5);
        Cv2.MinMaxLoc(distance, out _, out double maxDistance);

        using Mat cores = new();
        // The cut is relative to the largest distance in the whole image, so at 0.4 with a peak of
        // 20 only pixels at least 8 px from the edge become cores; small objects whose own peak
        // lies below the cut get no core.
        Cv2.Threshold(distance, cores, Math.Clamp(SeparationStrength, 0.05, 0.95) * maxDistance, 255, ThresholdTypes.Binary);
        // Thresholding a float image gives float 0/255, and ConnectedComponents needs 8-bit input.
        cores.ConvertTo(cores, MatType.CV_8UC1);

        using Mat markers = new();
        // The count includes the background component 0, hence the minus one when reporting.
        int objects = Cv2.ConnectedComponents(cores, markers);
        // Shifts the labels up by one so the background is 1 and 0 is free to mean "unknown" to
        // the watershed.
        Cv2.Add(markers, Scalar.All(1), markers);

        using Mat background = new();
        Cv2.Subtract(binary, cores, background);
        // The foreground strip outside the cores is marked 0 so the flood decides which core owns
        // it.
        markers.SetTo(Scalar.All(0), background);

        using Mat watershedInput = new();
        Cv2.CvtColor(binary, watershedInput, ColorConversionCodes.GRAY2BGR);
        Cv2.Watershed(watershedInput, markers);

        using Mat carved = new();
        // The watershed marks boundary pixels with -1; those pixels are cleared from the mask to
        // separate the objects.
        Cv2.Compare(markers, Scalar.All(-1), carved, CmpTypes.EQ);
        binary.SetTo(Scalar.All(0), carved);

        context.Report(new ImageLabMetric("watershed.objects", "Separated objects", objects - 1));
        Cv2.CvtColor(binary, bgr, ColorConversionCodes.GRAY2BGR);
    }
}
