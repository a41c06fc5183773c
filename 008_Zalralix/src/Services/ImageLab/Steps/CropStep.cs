/*
 * Turns four percentage parameters into a pixel rectangle, clamps it to lie inside the image,
 * crops the context to it and reports the rectangle's width and height in pixels.
 */
using System;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// Crops the image to a region of interest given in percent of the image size.
/// </summary>
public sealed class CropStep : ImageLabStep
{
    public const string StepTypeId = "crop-roi";

    public override string TypeId => StepTypeId;

    public override string DisplayName => "Crop (ROI)";

    public override string Icon => "crop";

    [StepParameter("Left (%)", Min = 0, Max = 99, HalfWidth = true)]
    public double LeftPercent { get; set; } = 10;

    [StepParameter("Top (%)", Min = 0, Max = 99, HalfWidth = true)]
    public double TopPercent { get; set; } = 10;

    [StepParameter("Width (%)", Min = 1, Max = 100, HalfWidth = true)]
    public double WidthPercent { get; set; } = 80;

    [StepParameter("Height (%)", Min = 1, Max = 100, HalfWidth = true)]
    public double HeightPercent { get; set; } = 80;

    public override void Execute(StepContext context)
    {
        // The origin is clamped to the last column and row, so at least one pixel is left to crop,
        // and the casts truncate toward zero.
        int left = (int)Math.Clamp(context.Width * LeftPercent / 100.0, 0.0, context.Width - 1);
        int top = (int)Math.Clamp(context.Height * TopPercent / 100.0, 0.0, context.Height - 1);
        // Width and height are at least 1 and at most what remains past the clamped origin: on a
        // 1000 px wide image with left 10% and width 95%, left is 100 and width clamps from 950
        // down to 900.
        int width = (int)Math.Clamp(context.Width * WidthPercent / 100.0, 1.0, context.Width - left);
        int height = (int)Math.Clamp(context.Height * HeightPercent / 100.0, 1.0, context.Height - top);

        context.Crop(left, top, width, height);
        context.Report("crop.width", "ROI width", width, "px", false);
        context.Report("crop.height", "ROI height", height, "px", false);
    }
}
