/*
 * Draws a bar track that holds either an animated indeterminate strip or a fill whose width is
 * Value's position between Min and Max, as a percentage.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;

public class ProgressBar : ComponentBase
{
    [Parameter]
    public double Value { get; set; }

    [Parameter]
    public double Min { get; set; }

    [Parameter]
    public double Max { get; set; } = 100;

    [Parameter]
    public bool Indeterminate { get; set; }

    /// <summary>
    /// Example: Value 30, Min 10, Max 50 gives (20 / 40) * 100 = 50. Values outside the range are
    /// clamped, so Value 5 gives 0 and Value 60 gives 100.
    /// </summary>
    private double Percent
        => Math.Clamp((Value - Min) / (Max - Min) * 100d, 0, 100);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "progress-bar-container");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "progress-bar-track " + (Indeterminate ? "indeterminate" : ""));

        if(Indeterminate)
        {
            builder.AddMarkupContent(4, "<div class=\"progress-bar-indeterminate\"></div>");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "progress-bar-fill");
            // Invariant culture keeps the decimal point, giving "12.5%" rather than "12,5%" under
            // cultures that use a comma.
            builder.AddAttribute(7, "style", "width:" + Percent.ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
