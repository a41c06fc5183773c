using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Fills the interior holes of the image by flood-filling the background and
/// OR-ing the result back onto the foreground.
/// </summary>
public sealed class FillHolesStep : MatTransformStep
{
    public const string StepTypeId = "fill-holes";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Fill holes";
    public override string Icon => "paint-bucket";

    protected override void Transform(Mat bgr, StepContext context)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        // Thresholding in place makes a 0/255 image, so the filled result is binary no matter what
        // the input was.
        Cv2.Threshold(gray, gray, 127, 255, ThresholdTypes.Binary);

        // FloodFill requires the mask be two px larger than the image.
        using var holesMask = gray.Clone();
        using var floodMask = new Mat(gray.Rows + 2, gray.Cols + 2, MatType.CV_8UC1, Scalar.All(0));
        // The fill is seeded at the top-left corner, which assumes that pixel is background; if it
        // is foreground, the wrong area floods.
        Cv2.FloodFill(holesMask, floodMask, new Point(0, 0), Scalar.All(255));
        // After inversion, only background that cannot be reached from the corner remains set, and
        // that is the holes.
        Cv2.BitwiseNot(holesMask, holesMask);

        int filled = Cv2.CountNonZero(holesMask);
        context.Report(new ImageLabMetric("fillHoles.filledPixels", "Filled pixels", filled, "px"));

        Cv2.BitwiseOr(gray, holesMask, gray);
        // The result goes back out as three identical channels, so any colour in the input is
        // lost.
        Cv2.CvtColor(gray, bgr, ColorConversionCodes.GRAY2BGR);
    }
}
