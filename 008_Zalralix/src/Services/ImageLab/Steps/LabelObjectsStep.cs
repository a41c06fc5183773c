using Zalralix.ImageLab;
using OpenCvSharp;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Gives every connected blob its own number, so the image can be edited per
/// defect rather than globally.
///
/// It emits the label map that <see cref="LayerKind.Labels"/> exists for, and
/// reports how many objects it found.
/// </summary>
[StepLayers(Input = LayerKind.Mask, Output = LayerOutput.AddLayer,
    OutputKind = LayerKind.Labels, OutputName = "Objects")]
public sealed class LabelObjectsStep : ImageLabStep
{
    public const string StepTypeId = "label-objects";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Number objects";
    public override string Icon => "list-ordered";

    /// <summary>
    /// Only supported on Windows.
    /// </summary>
    public override bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Objects smaller than this are discarded rather than numbered.
    /// </summary>
    [StepParameter("Min size (px)", Min = 0, Max = 100000)]
    public double MinAreaPixels { get; set; } = 10;

    /// <summary>
    /// Whether diagonal neighbours count as connected. Off gives 4-connectivity.
    /// </summary>
    [StepParameter("Count diagonal neighbours as connected")]
    public bool DiagonalConnectivity { get; set; } = true;

    public override void Execute(StepContext context)
    {
        using Mat input = context.InputMat();
        using var mask = new Mat();
        // Anything above 127 becomes foreground, so grey region masks are made strictly binary
        // before labelling.
        Cv2.Threshold(input, mask, 127, 255, ThresholdTypes.Binary);

        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        int components = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids,
            DiagonalConnectivity ? PixelConnectivity.Connectivity8 : PixelConnectivity.Connectivity4,
            MatType.CV_32S);

        var labelValues = new int[context.Width * context.Height];
        // CV_32S labels match int, and the copy assumes a continuous Width × Height Mat.
        global::System.Runtime.InteropServices.Marshal.Copy(labels.Data, labelValues, 0, labelValues.Length);

        // Connected components numbers the background zero and every foreground
        // blob 1..components-1. Renumbering over the survivors only keeps the
        // numbering dense and 1-based.
        var remap = new int[components];
        int kept = 0;
        var areas = new List<double>();
        for (int component = 1; component < components; component++)
        {
            double area = stats.At<int>(component, (int)ConnectedComponentsTypes.Area);
            // The comparison is strict, so a blob whose area equals the minimum is kept.
            if (area < MinAreaPixels)
            {
                continue;
            }

            remap[component] = ++kept;
            areas.Add(area);
        }

        var result = new int[labelValues.Length];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = remap[labelValues[index]];
        }

        // mm² per pixel needs both axes calibrated; with either one missing, areas stay in pixels.
        double scale = context.MillimetersPerPixelX is { } mmPerPixel
            && context.MillimetersPerPixelY is { } mmPerPixelY
            ? mmPerPixel * mmPerPixelY
            : 1.0;

        context.Report("objects.numbered", "Numbered objects", kept);
        context.Report("objects.meanNumberedArea", "Mean object area",
            areas.Count > 0 ? areas.Average() * scale : double.NaN, scale == 1 ? "px" : "mm²");

        if (kept == 0)
        {
            context.Warn("No object survived the size filter, so the label map is empty.");
        }

        context.AddLabels(values: result, count: kept);
    }
}
