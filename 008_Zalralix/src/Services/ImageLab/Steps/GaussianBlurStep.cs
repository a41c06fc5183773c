using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Smooths the whole image with a Gaussian kernel.</summary>
public sealed class GaussianBlurStep : MatTransformStep
{
    public const string StepTypeId = "gaussian-blur";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Gaussian blur";
    public override string Icon => "waves";

    /// <summary>
    /// Kernel side length in pixels. It is forced odd - OpenCV requires it - and
    /// never drops below three.
    /// </summary>
    [StepParameter("Kernel size", Min = 3, Max = 31, Step = 2)]
    public int KernelSize { get; set; } = 5;

    protected override void Transform(Mat bgr, StepContext context)
    {
        // Clamping comes before OR-ing with 1, so even values go up by one and values below three
        // become three, e.g. 4 becomes 5 and 0 becomes 3. Sigma 0 lets OpenCV derive it from the
        // kernel size.
        int kernel = Math.Max(3, KernelSize) | 1; // odd
        Cv2.GaussianBlur(bgr, bgr, new Size(kernel, kernel), 0, 0);
    }
}
