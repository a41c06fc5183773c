/*
 * Stores a millimetres-per-pixel scale in the step context, then reports that scale and the field
 * width it implies for the current image.
 */
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Sets the pixel calibration and reports the resulting field width.
/// </summary>
public sealed class CalibrationStep : ImageLabStep
{
    public const string StepTypeId = "calibration";

    public override string TypeId => StepTypeId;

    public override string DisplayName => "Pixel calibration";

    public override string Icon => "ruler";

    [StepParameter("mm per pixel", Min = 1e-05, Step = 0.001)]
    public double MillimetersPerPixel { get; set; } = 0.005;

    public override void Execute(StepContext context)
    {
        context.SetCalibration(MillimetersPerPixel);
        context.Report("calibration.mmPerPixel", "Calibration", MillimetersPerPixel, "mm/px", false);
        // Field width is the image width in pixels times the scale: a 2000 px wide image at the
        // default 0.005 mm/px reports 10 mm.
        context.Report("calibration.fieldWidth", "Field width", context.Width * MillimetersPerPixel, "mm", false);
    }
}
