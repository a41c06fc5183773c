/*
 * Draws an SVG polar plot of a value series: reference rings, two axes, a filled polygon whose
 * radius follows the values, a dashed line through the centre at StdDegrees, and 0° and 90°
 * labels. The series covers half a turn and RosePoints repeats it for the second half, so the
 * shape is point-symmetric about the centre. Every coordinate derives from Size through Center and
 * MaxRadius, and nothing is drawn while the series is null or empty.
 */
namespace Zalralix.Components;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Values over the azimuth, as a polar plot: the angle runs around the circle, the distance from the
/// centre is the value. A grain shows up as two opposite lobes.
/// </summary>
public class DirectionRose : ComponentBase
{
    /// <summary>Values over half a turn; the plot mirrors them through the centre.</summary>
    [Parameter]
    public IReadOnlyList<double>? DecayByAngle { get; set; }

    /// <summary>Drawn size in pixels.</summary>
    [Parameter]
    public int Size { get; set; } = 240;

    /// <summary>The reported grain direction; the dashed line marks the grain axis.</summary>
    [Parameter]
    public double StdDegrees { get; set; }

    /// <summary>
    /// Integer division: Size 240 gives Center 120, and an odd 241 also gives 120.
    /// </summary>
    private int Center => Size / 2;
    /// <summary>
    /// Leaves a 16-pixel margin for the angle labels; Size 240 gives a plot radius of 104.
    /// </summary>
    private double MaxRadius => Size / 2.0 - 16;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var series = DecayByAngle;
        if (series == null || series.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "width", Size);
        builder.AddAttribute(2, "height", Size);
        builder.AddAttribute(3, "viewBox", $"0 0 {Size} {Size}");
        builder.AddAttribute(4, "xmlns", "http://www.w3.org/2000/svg");

        // At Size 240 the rings have radii 26, 52, 78 and 104, marking quarters of the series
        // maximum.
        foreach (var fraction in new[] { 0.25, 0.5, 0.75, 1.0 })
        {
            builder.OpenElement(5, "circle");
            builder.AddAttribute(6, "cx", Center);
            builder.AddAttribute(7, "cy", Center);
            builder.AddAttribute(8, "r", Invariant(MaxRadius * fraction));
            builder.AddAttribute(9, "fill", "none");
            builder.AddAttribute(10, "stroke", "#7e7e7e50");
            builder.AddAttribute(11, "stroke-width", "1");
            builder.CloseElement();
        }

        builder.OpenElement(12, "line");
        builder.AddAttribute(13, "x1", Center - MaxRadius);
        builder.AddAttribute(14, "y1", Center);
        builder.AddAttribute(15, "x2", Center + MaxRadius);
        builder.AddAttribute(16, "y2", Center);
        builder.AddAttribute(17, "stroke", "#7e7e7e30");
        builder.AddAttribute(18, "stroke-width", "1");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");

        builder.OpenElement(20, "line");
        builder.AddAttribute(21, "x1", Center);
        builder.AddAttribute(22, "y1", Center - MaxRadius);
        builder.AddAttribute(23, "x2", Center);
        builder.AddAttribute(24, "y2", Center + MaxRadius);
        builder.AddAttribute(25, "stroke", "#7e7e7e30");
        builder.AddAttribute(26, "stroke-width", "1");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n        ");

        builder.OpenElement(28, "polygon");
        builder.AddAttribute(29, "points", RosePoints());
        builder.AddAttribute(30, "fill", "#7ec8e340");
        builder.AddAttribute(31, "stroke", "#7ec8e3");
        builder.AddAttribute(32, "stroke-width", "1.5");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n\r\n        ");

        builder.OpenElement(34, "line");
        builder.AddAttribute(35, "x1", Invariant(StdPoint(false).X));
        builder.AddAttribute(36, "y1", Invariant(StdPoint(false).Y));
        builder.AddAttribute(37, "x2", Invariant(StdPoint(true).X));
        builder.AddAttribute(38, "y2", Invariant(StdPoint(true).Y));
        builder.AddAttribute(39, "stroke", "#ff9f0a");
        builder.AddAttribute(40, "stroke-width", "2");
        builder.AddAttribute(41, "stroke-dasharray", "6 4");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n\r\n        ");

        builder.OpenElement(43, "text");
        // The labels sit just outside the outer ring, 0° right of the horizontal axis and 90°
        // above the top, matching the anti-clockwise direction of the angles.
        builder.AddAttribute(44, "x", Center + MaxRadius + 4);
        builder.AddAttribute(45, "y", Center + 4);
        builder.AddAttribute(46, "font-size", "10");
        builder.AddAttribute(47, "fill", "#808080");
        builder.AddMarkupContent(48, "0°");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n        ");

        builder.OpenElement(50, "text");
        builder.AddAttribute(51, "x", Center - 8);
        builder.AddAttribute(52, "y", Center - MaxRadius - 4);
        builder.AddAttribute(53, "font-size", "10");
        builder.AddAttribute(54, "fill", "#808080");
        builder.AddMarkupContent(55, "90°");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The fixed "0.##" format in the invariant culture keeps a dot as the decimal separator in SVG
    /// attributes whatever the user's culture; 90.0666 becomes "90.07" and 52.0 becomes "52".
    /// </summary>
    private static string Invariant(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private string RosePoints()
    {
        var series = DecayByAngle!;
        // Each value is scaled by the series maximum, so the largest one touches the outer ring. A
        // non-positive maximum yields an empty point list, which also avoids dividing by zero.
        var max = series.Max();
        if (max <= 0)
        {
            return "";
        }

        // SVG's y axis points down, hence the negated sine, so the angle runs
        // anti-clockwise from the right.
        var sb = new StringBuilder();
        // The n values are spread over 2n points π/n apart, and i % n reuses value k half a turn
        // later; with n = 4 the points lie at 0, 45, …, 315 degrees and use values
        // 0,1,2,3,0,1,2,3.
        for (var i = 0; i < series.Count * 2; i++)
        {
            var angle = Math.PI * i / series.Count;
            var radius = series[i % series.Count] / max * MaxRadius;
            var x = Center + radius * Math.Cos(angle);
            var y = Center - radius * Math.Sin(angle);
            sb.Append(Invariant(x)).Append(',').Append(Invariant(y)).Append(' ');
        }

        // Removes the trailing space left by the last point.
        return sb.ToString().TrimEnd();
    }

    private (double X, double Y) StdPoint(bool opposite)
    {
        // Converts degrees to radians and adds half a turn for the opposite end, so the two ends
        // span the full diameter. At Size 240 and 30 degrees they land near (210.07, 68) and
        // (29.93, 172).
        var angle = Math.PI * StdDegrees / 180 + (opposite ? Math.PI : 0);
        return (Center + MaxRadius * Math.Cos(angle), Center - MaxRadius * Math.Sin(angle));
    }
}
