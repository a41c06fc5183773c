using Zalralix.ImageLab;
using Jalsavo.SolneLia.Business;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Reports height-values statistics of a heightmap: peak-to-valley height (Rt) and the mean
/// per-profile roughness in X and Y direction (Ra). With a `Restrict to` mask, the statistics
/// cover the mask's bounding box.
/// </summary>
public sealed class SurfaceRoughnessStep : ImageLabStep
{
    public const string StepTypeId = "surface-roughness";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "Surface roughness";
    public override string Icon => "mountain";

    /// <summary>Binary mask; null/empty = the whole image.</summary>
    [StepParameter("Restrict to", Editor = StepParameterEditor.Layer, Layers = LayerKind.Mask, Optional = true)]
    public LayerReference Region { get; set; } = LayerReference.Automatic;

    public override void Execute(StepContext context)
    {
        if (context.InputValues is null)
        {
            context.Warn("Surface roughness requires a heightmap source with raw height values.");
            return;
        }

        // the region is a bounding-box crop, not a sparse selection: keeping the
        // grid rectangular preserves the per-profile structure
        var region = context.Region(Region);
        // Cropping to the bounding box keeps rows and columns intact, so the Ra per-profile
        // functions still see a proper width × height grid.
        var (values, width, height) = StepRegions.Crop(context.InputValues, context.Width, context.Height, region);
        if (region is { IsEmpty: false } && (width < context.Width || height < context.Height))
        {
            // The percentage compares the bounding box with the image, not the set mask pixels. A
            // 50×40 box in 100×100 reports 20%.
            context.Report("roughness.area", "Measured area", width * height * 100.0 / (context.Width * context.Height), "%");
        }

        // This widens the values to double because the calculation functions take double[].
        var samples = new double[values.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = values[i];
        }

        context.Report(new ImageLabMetric("roughness.rt", "Rt (total height)",
            SurfaceCalculations.RtTotalProfileHeight(samples)));
        context.Report(new ImageLabMetric("roughness.raX", "Ra (X profiles)",
            SurfaceCalculations.RaXProfile(samples, width, height)));
        context.Report(new ImageLabMetric("roughness.raY", "Ra (Y profiles)",
            SurfaceCalculations.RaYProfile(samples, width, height)));
    }
}
