using OpenCvSharp;

using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Converts to monochrome while keeping three channels.</summary>
public sealed class GrayscaleStep : MatTransformStep
{
    public const string StepTypeId = "grayscale";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Grayscale";
    public override string Icon => "contrast";

    protected override void Transform(Mat bgr, StepContext context)
    {
        // BGR -> gray, then back to BGR — the result still has three channels,
        // so every downstream step keeps working.
        Cv2.CvtColor(bgr, bgr, ColorConversionCodes.BGR2GRAY);
        // The second conversion replicates the single gray channel into three identical channels.
        Cv2.CvtColor(bgr, bgr, ColorConversionCodes.GRAY2BGR);
    }
}

/// <summary>Photographic negative.</summary>
public sealed class InvertStep : MatTransformStep
{
    public const string StepTypeId = "invert";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Invert";
    public override string Icon => "image-minus";

    protected override void Transform(Mat bgr, StepContext context) => Cv2.BitwiseNot(bgr, bgr);
}

/// <summary>
/// Contrast-limited adaptive histogram equalisation on the lightness channel only
/// (in LAB space, so colour is preserved) — lifts local contrast in dull or
/// unevenly lit images without blowing out highlights the way plain histogram
/// equalisation does.
/// </summary>
public sealed class ClaheContrastStep : MatTransformStep
{
    public const string StepTypeId = "clahe-contrast";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Adaptive contrast (CLAHE)";
    public override string Icon => "sun-medium";

    /// <summary>
    /// The setter accepts any value; Transform clamps to at least 0.1.
    /// </summary>
    [StepParameter("Clip limit", Min = 0.5, Max = 10, Step = 0.5, HalfWidth = true)]
    public double ClipLimit { get; set; } = 2;

    /// <summary>Edge length, in pixels, of the local region each histogram is computed over (applied to both dimensions).</summary>
    [StepParameter("Tile size", Min = 2, Max = 64, HalfWidth = true)]
    public int TileSize { get; set; } = 8;

    protected override void Transform(Mat bgr, StepContext context)
    {
        using Mat lab = new();
        Cv2.CvtColor(bgr, lab, ColorConversionCodes.BGR2Lab);

        // Split returns new Mats the caller owns, so they are released in the finally block.
        Mat[] channels = Cv2.Split(lab);
        try
        {
            // The split channels and the CLAHE object hold native memory, so both are disposed.
            using CLAHE clahe = Cv2.CreateCLAHE(Math.Max(0.1, ClipLimit),
                new Size(Math.Max(2, TileSize), Math.Max(2, TileSize)));
            // Only channel 0, the L channel, is equalised; a and b are merged back unchanged.
            clahe.Apply(channels[0], channels[0]);

            Cv2.Merge(channels, lab);
            Cv2.CvtColor(lab, bgr, ColorConversionCodes.Lab2BGR);
        }
        finally
        {
            foreach(Mat channel in channels)
                channel.Dispose();
        }
    }
}

/// <summary>Evens out uneven lighting by flattening a heavily blurred copy of the frame against what it is.</summary>
public sealed class BackgroundSubtractionStep : MatTransformStep
{
    public const string StepTypeId = "background-subtraction";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Background / flat-field";
    public override string Icon => "lightbulb";

    [StepParameter("Method", Order = -1)]
    public BackgroundCorrectionMethod Method { get; set; }

    /// <summary>
    /// Radius, in pixels, of the blur that estimates the background; the kernel size is twice the radius plus one.
    /// </summary>
    [StepParameter("Background radius (px)", Min = 10, Max = 500)]
    public int BackgroundRadius { get; set; } = 100;

    protected override void Transform(Mat bgr, StepContext context)
    {
        // Radius is clamped to at least 3, so the kernel is always odd and at least 7; the default
        // 100 gives 201.
        int kernel = Math.Max(3, BackgroundRadius) * 2 + 1;

        using Mat background = new();
        Cv2.GaussianBlur(bgr, background, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);

        // The overall background mean is added back afterwards so the output keeps roughly the
        // original brightness.
        Scalar mean = Cv2.Mean(background);

        if(Method == BackgroundCorrectionMethod.Divide)
        {
            using Mat numerator = new();
            using Mat denominator = new();
            bgr.ConvertTo(numerator, MatType.CV_32FC3);
            // The +1 offset keeps the denominator above zero on black background pixels.
            background.ConvertTo(denominator, MatType.CV_32FC3, 1, 1);
            using Mat normalised = new();
            // Each pixel becomes image over background times the mean of the three channel means,
            // e.g. 120/(99+1)*100 = 120.
            Cv2.Divide(numerator, denominator, normalised, scale: (mean.Val0 + mean.Val1 + mean.Val2) / 3);
            normalised.ConvertTo(bgr, MatType.CV_8UC3);
            return;
        }

        using Mat flattened = new();
        // 8-bit subtraction saturates at 0, so pixels darker than the background are clipped
        // before the mean is added.
        Cv2.Subtract(bgr, background, flattened);
        Cv2.Add(flattened, mean, bgr);
    }
}
