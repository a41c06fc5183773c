using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Paints every pixel by its distance to the nearest background pixel (light for
/// far) and reports the largest inscribed radius, the number of pixels across the
/// thickest part of the object.
/// </summary>
public sealed class DistanceTransformStep : MatTransformStep
{
    /// <summary>The step's type id.</summary>
    public const string StepTypeId = "distance-transform";

    /// <inheritdoc />
    public override string TypeId => StepTypeId;

    /// <inheritdoc />
    public override string DisplayName => "Distance transform";

    /// <inheritdoc />
    public override string Icon => "radar";

    /// <inheritdoc />
    protected override void Transform(Mat bgr, StepContext context)
    {
        using Mat binary = new();
        Cv2.CvtColor(bgr, binary, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(binary, binary, 127, 255, ThresholdTypes.Binary);

        using Mat distance = new();
        // The L2 metric with a 5x5 mask gives distances in pixels from each foreground pixel to
        // the nearest zero pixel; background pixels stay 0.
        Cv2.DistanceTransform(binary, distance, DistanceTypes.L2, DistanceTransformMasks.Mask5);

        // The peak is read before normalizing, because after Normalize it would always be 255
        // whenever any foreground exists.
        Cv2.MinMaxLoc(distance, out _, out double maxRadius);
        context.Report(new ImageLabMetric("distance.maxRadius", "Max inscribed radius", maxRadius, "px"));

        // Stretches the range to 0..255 for display; a distance of 12 with a peak of 24 becomes
        // about 128.
        Cv2.Normalize(distance, distance, 0, 255, NormTypes.MinMax);
        distance.ConvertTo(binary, MatType.CV_8UC1);
        Cv2.CvtColor(binary, bgr, ColorConversionCodes.GRAY2BGR);
    }
}
