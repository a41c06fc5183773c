/*
 * Applies erosion, dilation, opening or closing in place to the BGR image, using an elliptical
 * structuring element sized by KernelSize and repeated for Iterations passes. Both settings are
 * clamped to at least one, so zero or negative values still run a single 1-pixel pass.
 */
using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Erosion, dilation and the open/close compositions over the image.</summary>
public sealed class MorphologyStep : MatTransformStep
{
    public const string StepTypeId = "morphology";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Morphology";
    public override string Icon => "shapes";

    [StepParameter("Operation")]
    public MorphologyOperation Operation { get; set; } = MorphologyOperation.Open;

    /// <summary>The structuring-element side in pixels.</summary>
    [StepParameter("Kernel size", Min = 1, Max = 31, HalfWidth = true)]
    public int KernelSize { get; set; } = 3;

    /// <summary>How many times the operation runs with the same element.</summary>
    [StepParameter("Iterations", Min = 1, Max = 20, HalfWidth = true)]
    public int Iterations { get; set; } = 1;

    protected override void Transform(Mat bgr, StepContext context)
    {
        using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse,
            new Size(Math.Max(1, KernelSize), Math.Max(1, KernelSize)));

        // Any value other than Erode, Dilate or Close falls back to Open, which is also the
        // default.
        MorphTypes morphType = Operation switch
        {
            MorphologyOperation.Erode => MorphTypes.Erode,
            MorphologyOperation.Dilate => MorphTypes.Dilate,
            MorphologyOperation.Close => MorphTypes.Close,
            _ => MorphTypes.Open,
        };

        // Every iteration reuses the same element.
        Cv2.MorphologyEx(bgr, bgr, morphType, kernel, iterations: Math.Max(1, Iterations));
    }
}
