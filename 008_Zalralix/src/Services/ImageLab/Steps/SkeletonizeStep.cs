using Zalralix.ImageLab;
using OpenCvSharp;
using OpenCvSharp.XImgProc;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Reduces the objects to one pixel wide center lines and reports their total length.
/// </summary>
public sealed class SkeletonizeStep : MatTransformStep
{
    /// <summary>The step's type id.</summary>
    public const string StepTypeId = "skeletonize";

    /// <inheritdoc />
    public override string TypeId => StepTypeId;

    /// <inheritdoc />
    public override string DisplayName => "Skeletonize";

    /// <inheritdoc />
    public override string Icon => "git-branch";

    /// <inheritdoc />
    protected override void Transform(Mat bgr, StepContext context)
    {
        using Mat binary = new();
        // Thinning expects a single-channel 8-bit image, so the colour input is reduced to gray
        // and then forced to pure 0 or 255.
        Cv2.CvtColor(bgr, binary, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(binary, binary, 127, 255, ThresholdTypes.Binary);
        CvXImgProc.Thinning(binary, binary, ThinningTypes.ZHANGSUEN);

        // Each remaining pixel is one step along a centre line, so the count of nonzero pixels is
        // the length in pixels; diagonal steps count as one, not as 1.41.
        int length = Cv2.CountNonZero(binary);
        context.Report(new ImageLabMetric("skeleton.lengthPixels", "Skeleton length", length, "px"));

        // The thinned result is written back into the caller's colour image, replacing its
        // content.
        Cv2.CvtColor(binary, bgr, ColorConversionCodes.GRAY2BGR);
    }
}
