using System;
using OpenCvSharp;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Stretches the tonal range between two percentiles of the luminance histogram, ignoring the darkest
/// and brightest outliers — the classic "make this flat photo readable" step.
/// </summary>
public sealed class NormalizeContrastStep : MatTransformStep
{
    /// <summary>
    /// Changing this id breaks saved pipelines that refer to the step by it.
    /// </summary>
    public const string StepTypeId = "normalize-contrast";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Normalize contrast";
    public override string Icon => "unfold-horizontal";

    [StepParameter("Lower percentile", Min = 0, Max = 50, Step = 0.5, HalfWidth = true)]
    public double LowerPercentile { get; set; } = 1;

    [StepParameter("Upper percentile", Min = 50, Max = 100, Step = 0.5, HalfWidth = true)]
    public double UpperPercentile { get; set; } = 99;

    protected override void Transform(Mat bgr, StepContext context)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        // Histogram of the grey levels; the same stretch is then applied to every channel.
        var histogram = new int[256];
        for (var row = 0; row < gray.Rows; row++)
        {
            for (var column = 0; column < gray.Cols; column++)
            {
                histogram[gray.At<byte>(row, column)]++;
            }
        }

        var total = gray.Rows * gray.Cols;
        // Each bound is clamped to its own half, so the lower level can never come from above the
        // median or the upper from below it.
        var low = PercentileLevel(histogram, total, Math.Clamp(LowerPercentile, 0, 50));
        var high = PercentileLevel(histogram, total, Math.Clamp(UpperPercentile, 50, 100));
        // Equal levels would make the gain below divide by zero; this happens when nearly all
        // pixels share one grey level.
        if (high <= low)
        {
            return; // flat image; nothing to stretch
        }

        var gain = 255.0 / (high - low);
        // Worked example: low 20, high 220 gives gain 1.275 and offset -25.5, so 20 maps to 0 and
        // 220 to 255. Values outside the range saturate at 0 or 255 in the 8-bit conversion.
        bgr.ConvertTo(bgr, MatType.CV_8UC3, gain, -low * gain);

        context.Report(new ImageLabMetric("normalize.low", "Stretched from", low));
        context.Report(new ImageLabMetric("normalize.high", "Stretched to", high));
    }

    private static int PercentileLevel(int[] histogram, int total, double percentile)
    {
        // Worked example: 1% of a 640×480 image is a target of 3072 pixels; the first level whose
        // running count reaches that is returned.
        var target = total * percentile / 100.0;
        // A long running count keeps the comparison against the fractional target exact for large
        // images.
        long cumulative = 0;
        for (var level = 0; level < histogram.Length; level++)
        {
            cumulative += histogram[level];
            if (cumulative >= target)
            {
                return level;
            }
        }
        // Reached only if rounding keeps the count below a 100% target.
        return 255;
    }
}

/// <summary>Equalises the luma histogram, spreading out tonal clustering so faint structure becomes visible.</summary>
public sealed class HistogramEqualizationStep : MatTransformStep
{
    public const string StepTypeId = "histogram-equalization";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Histogram equalization";
    public override string Icon => "bar-chart-3";

    protected override void Transform(Mat bgr, StepContext context)
    {
        using var ycrcb = new Mat();
        Cv2.CvtColor(bgr, ycrcb, ColorConversionCodes.BGR2YCrCb);

        // Split allocates a new Mat per plane, so each is disposed in the finally block even if
        // merging throws.
        var channels = Cv2.Split(ycrcb);
        try
        {
            // Only the luma plane is equalised; equalising Cr/Cb too would wildly saturate the colour.
            Cv2.EqualizeHist(channels[0], channels[0]);
            Cv2.Merge(channels, ycrcb);
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }

        // Converting back writes into the caller's Mat, so the step edits the working image in
        // place.
        Cv2.CvtColor(ycrcb, bgr, ColorConversionCodes.YCrCb2BGR);
    }
}

/// <summary>
/// Scales each colour channel so the image averages to neutral grey — corrects a colour cast from the
/// light source or exposure without touching brightness or contrast.
/// </summary>
public sealed class WhiteBalanceStep : MatTransformStep
{
    public const string StepTypeId = "white-balance";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "White balance";
    public override string Icon => "palette";

    protected override void Transform(Mat bgr, StepContext context)
    {
        var mean = Cv2.Mean(bgr);
        // Worked example: means of 100, 120 and 140 give a target of 120 and gains of 1.2, 1.0 and
        // about 0.857.
        var target = (mean.Val0 + mean.Val1 + mean.Val2) / 3;
        // A zero channel mean would make its gain infinite, so the image is left unchanged.
        if (mean.Val0 <= 0 || mean.Val1 <= 0 || mean.Val2 <= 0)
        {
            return; // a plane is empty; nothing to balance against
        }

        var channels = Cv2.Split(bgr);
        try
        {
            // Conversion to 8-bit saturates, so highlights in boosted channels clip at 255.
            channels[0].ConvertTo(channels[0], MatType.CV_8UC1, target / mean.Val0, 0);
            channels[1].ConvertTo(channels[1], MatType.CV_8UC1, target / mean.Val1, 0);
            channels[2].ConvertTo(channels[2], MatType.CV_8UC1, target / mean.Val2, 0);
            Cv2.Merge(channels, bgr);
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }

        context.Report(new ImageLabMetric("whiteBalance.gainB", "Gain blue", target / mean.Val0));
        context.Report(new ImageLabMetric("whiteBalance.gainG", "Gain green", target / mean.Val1));
        context.Report(new ImageLabMetric("whiteBalance.gainR", "Gain red", target / mean.Val2));
    }
}
