namespace Zalralix.Services.PdfExport;

/// <summary>
/// Stable keys of the graphics a PDF report can place: the charts and the image tabs of a
/// measuring series.
/// </summary>
public static class PdfGraphicKeys
{
    /// <summary>
    /// These keys are stored by reports, so changing a value breaks the placement of that graphic
    /// in saved layouts.
    /// </summary>
    public const string AreaHistogram = "chart:area-histogram";
    public const string VisibilityHistogram = "chart:visibility-histogram";
    public const string HueHistogram = "chart:hue-histogram";
    public const string BrightnessHistogram = "chart:brightness-histogram";
    public const string ScratchLengths = "chart:scratch-lengths";
    public const string ScratchVisibility = "chart:scratch-visibility";
    public const string Gloss = "chart:gloss";

    public const string ImagePrefix = "image:";

    /// <summary>
    /// The key of an image tab, made of the image prefix and the tab's label.
    /// </summary>
    public static string ForImageTab(string tabLabel) => ImagePrefix + tabLabel;
}

/// <summary>
/// A measurement metric a PDF table can show: its id, label and unit.
/// </summary>
public record PdfMetricOption(string MetricId, string Label, string Unit);

/// <summary>
/// A graphic a PDF report can show: its key and label.
/// </summary>
public record PdfGraphicOption(string Key, string Label);
