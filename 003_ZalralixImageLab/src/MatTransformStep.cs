using OpenCvSharp;

namespace Zalralix.ImageLab;

/// <summary>
/// A step whose whole answer is a single OpenCV Mat: the input Mat is read, transformed in place and stored
/// back as the step's output.
///
/// Such steps are only supported on Windows, where the OpenCvSharp calls can link.
/// </summary>

public abstract class MatTransformStep : ImageLabStep
{
    public override bool IsSupported => OperatingSystem.IsWindows();

    public sealed override void Execute(StepContext context)
    {
        using Mat mat = context.InputMat();
        Transform(mat, context);
        // Runs only after Transform, so the stored output holds the mutated data.
        context.SetMat(mat);
    }

    /// <summary>
    /// Mutates <paramref name="mat"/> in place. The context arrives too, for steps that need more than the Mat.
    /// </summary>
    protected abstract void Transform(Mat mat, StepContext context);
}
