/*
 * Renders a 30-pixel SVG ring whose fill comes from a CSS --progress variable holding Value's
 * position between Min and Max as a percentage, with the size class taken from Spinner's size
 * enum.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls
{
    public class ProgressCircle : ComponentBase
    {
        [Parameter] public double Value { get; set; }
        [Parameter] public double Min { get; set; } = 0;
        [Parameter] public double Max { get; set; } = 100;
        [Parameter] public Spinner.SpinnerSize Size { get; set; } = Spinner.SpinnerSize.Medium;

        private string CssClass => $"spinner-container {SizeClass}".Trim();

        private string SizeClass => Size switch
        {
            Spinner.SpinnerSize.Small  => "small",
            Spinner.SpinnerSize.Medium => "medium",
            Spinner.SpinnerSize.Large  => "large",
            _ => "medium"
        };

        /// <summary>
        /// For example Value 25 with Min 0 and Max 200 gives 12.5; values outside the range clamp
        /// to 0 or 100.
        /// </summary>
        private double Percent =>
            Math.Clamp((Value - Min) / (Max - Min) * 100, 0, 100);

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "svg");
            __builder.AddAttribute(1, "width", "30");
            __builder.AddAttribute(2, "height", "30");
            __builder.AddAttribute(3, "viewBox", "0 0 30 30");
            __builder.AddAttribute(4, "class", "circular-progress " + CssClass);
            // Invariant culture keeps the decimal point, so 12.5 is never written as 12,5.
            __builder.AddAttribute(5, "style", "--progress:" + Percent.ToString(CultureInfo.InvariantCulture) + ";");
            __builder.AddMarkupContent(7, "<circle class=\"bg\" cx=\"15\" cy=\"15\" r=\"10\"></circle>\r\n    <circle class=\"fg\" cx=\"15\" cy=\"15\" r=\"10\"></circle>");
            __builder.CloseElement();
        }
    }
}
