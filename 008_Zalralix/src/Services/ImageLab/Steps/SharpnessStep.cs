using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Reports how crisp the image is inside the ROI: the variance of the
/// Laplacian (a second derivative, so defocus collapses it) and the mean
/// gradient magnitude from Sobel. Passes the image through untouched; this
/// measures, it does not filter.
/// </summary>
public sealed class SharpnessStep : MatTransformStep
{
    public const string StepTypeId = "sharpness-texture";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Sharpness & texture";
    public override string Icon => "audio-waveform";

    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask,
        Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    protected override void Transform(Mat bgr, StepContext context)
    {
        // Laplacian and Sobel run on one channel, so the colour image is reduced to grey first;
        // the BGR input itself is left unchanged.
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        // An empty region gives no mask, which measures the whole frame rather than nothing.
        MaskRegion? mask = context.Region(Region);
        using Mat? maskMat = mask is { IsEmpty: false } ? mask.ToMat(context.Height) : null;

        using var laplacian = new Mat();
        // A 64-bit float output keeps negative second derivatives, which an 8-bit result would
        // clip to zero and so bias the variance.
        Cv2.Laplacian(gray, laplacian, MatType.CV_64F);
        // The mean is discarded; squaring the standard deviation gives the variance, e.g. a
        // standard deviation of 12 reports 144.
        Cv2.MeanStdDev(laplacian, out _, out Scalar stdDev, maskMat);
        context.Report(new ImageLabMetric("texture.laplacianVariance", "Laplacian variance",
            stdDev.Val0 * stdDev.Val0));

        using var gx = new Mat();
        using var gy = new Mat();
        Cv2.Sobel(gray, gx, MatType.CV_32F, 1, 0, 3);
        Cv2.Sobel(gray, gy, MatType.CV_32F, 0, 1, 3);
        using var magnitude = new Mat();
        // Per-pixel Euclidean length of (gx, gy), e.g. gx 3 and gy 4 give 5.
        Cv2.Magnitude(gx, gy, magnitude);
        context.Report(new ImageLabMetric("texture.meanGradient", "Mean gradient",
            Cv2.Mean(magnitude, maskMat).Val0));
    }
}
