using Zalralix.ImageLab;
using Jalsavo.SolneLia.Business.Lustre;
using Jalsavo.SolneLia.Business.Lustre.Models;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// The laser image reduced to numbers. Reports S/D ratio, the Jalsavo gloss
/// index, CV, skewness and kurtosis along with luminance statistics,
/// restricted to an ROI when one is set.
/// </summary>
public sealed class LustreAnalysisStep : ImageLabStep
{
    public const string StepTypeId = "lustre-analysis";

    /// <summary>
    /// Share of the evaluated area at the 8-bit ceiling above which the
    /// warning fires (0.1 %). Once the highlight zone clips, S/D ratio and
    /// gloss index understate the true specular energy; CV, skewness and
    /// kurtosis remain usable.
    /// </summary>
    public const double SaturationWarningPercent = 0.1;

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Lustre analysis";
    public override string Icon => "sparkles";

    /// <summary>
    /// Restricts the analysis to a layer - point it at an ROI. A whole-frame
    /// reading mixes every defect in the patch into one number.
    /// </summary>
    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask,
        Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    /// <summary>
    /// Sigma factor k for the specular threshold.
    /// </summary>
    [StepParameter("Specular threshold (σ)", Min = 0.5, Max = 4, Step = 0.1)]
    public double SpecularSigmaFactor { get; set; } = 2.0;

    public override void Execute(StepContext context)
    {
        var luminance = new float[context.Width * context.Height];
        LustreCalculations.Bt601LuminanceRgb24(context.InputRgb24, luminance);

        // This returns an empty array when the region selects nothing, which is caught just below.
        float[] evaluated = StepRegions.Select(luminance, context.Region(Region));
        if (evaluated.Length == 0)
        {
            context.Warn("The selected region contains no pixels.");
            return;
        }
        LustreResult result = LustreCalculations.Analyze(evaluated, SpecularSigmaFactor);

        // The comparison is inclusive, so exactly 0.1 % counts as saturated and marks both S/D
        // ratio and gloss index.
        bool saturated = result.SaturatedPixelPercent >= SaturationWarningPercent;
        // The final argument flags these two values as unreliable when the highlights clip.
        context.Report(new ImageLabMetric("lustre.sdRatio", "S/D ratio", result.SdRatio,
            null, saturated));
        context.Report(new ImageLabMetric("lustre.glossIndex", "Gloss index", result.GlossIndex,
            null, saturated));
        context.Report(new ImageLabMetric("lustre.cv", "CV", result.Cv));
        context.Report(new ImageLabMetric("lustre.skewness", "Skewness", result.Skewness));
        context.Report(new ImageLabMetric("lustre.kurtosis", "Kurtosis", result.Kurtosis));
        context.Report(new ImageLabMetric("lustre.michelson", "Michelson contrast",
            result.MichelsonContrast));
        context.Report(new ImageLabMetric("lustre.mean", "Mean luminance", result.MeanLuminance));
        context.Report(new ImageLabMetric("lustre.std", "Std deviation", result.StdLuminance));
        context.Report(new ImageLabMetric("lustre.p50", "P50 (median)", result.P50Luminance));
        context.Report(new ImageLabMetric("lustre.p95", "P95", result.P95Luminance));
        context.Report(new ImageLabMetric("lustre.specularPixels", "Specular pixels",
            result.SpecularPixelPercent, "%"));
        context.Report(new ImageLabMetric("lustre.saturatedPixels", "Saturated pixels",
            result.SaturatedPixelPercent, "%"));

        if (saturated)
        {
            context.Warn("The highlight zone clips at the 8-bit ceiling. S/D ratio and gloss "
                + "index are unreliable; use CV and skewness as primary metrics.");
        }
    }
}
