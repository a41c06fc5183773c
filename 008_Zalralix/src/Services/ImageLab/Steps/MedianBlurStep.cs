using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Removes speckle while keeping edges that a Gaussian blur smears.</summary>
public sealed class MedianBlurStep : MatTransformStep
{
    public const string StepTypeId = "median-blur";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Median blur";
    public override string Icon => "droplets";

    /// <summary>Odd, at least three - the OpenCV requirement <see cref="GaussianBlurStep"/> also states.</summary>
    [StepParameter("Kernel size", Min = 3, Max = 31, Step = 2)]
    public int KernelSize { get; set; } = 3;

    protected override void Transform(Mat bgr, StepContext context)
    {
        // Same clamp as the Gaussian step: 4 becomes 5 and values below three become three.
        int kernel = Math.Max(3, KernelSize) | 1;
        Cv2.MedianBlur(bgr, bgr, kernel);
    }
}
