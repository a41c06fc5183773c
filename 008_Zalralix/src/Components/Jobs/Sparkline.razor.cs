/*
 * Draws a list of numbers as a small SVG line chart in a 300 by 70 viewBox, with an optional
 * shaded band and limit lines for BandLower and BandUpper. X positions spread the points evenly
 * across the width. Y positions scale every value against a shared Min and Max that also include
 * the band bounds, so the band and all points use one scale. Each point also gets a dot classed
 * "in" or "out" depending on whether it lies within the band, and nothing renders for an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalralix.Components.Jobs;

public class Sparkline : ComponentBase
{
    private const double Width = 300;
    private const double Height = 70;
    private const double Padding = 6;
    private const string ScopeAttribute = "b-ni5z7sqiv6";

    [Parameter]
    public IReadOnlyList<double> Values { get; set; } = Array.Empty<double>();

    [Parameter]
    public double? BandLower { get; set; }

    [Parameter]
    public double? BandUpper { get; set; }

    [Parameter]
    public string AriaLabel { get; set; }

    /// <summary>
    /// Band bounds join the extremes so the band always fits. A missing bound becomes
    /// double.MaxValue here, and double.MinValue in Max, so it never wins. Values.Min throws on an
    /// empty list, which BuildRenderTree avoids by returning early.
    /// </summary>
    private double Min => new[] { Values.Min(), BandLower ?? double.MaxValue, BandUpper ?? double.MaxValue }.Min();

    private double Max => new[] { Values.Max(), BandLower ?? double.MinValue, BandUpper ?? double.MinValue }.Max();

    /// <summary>
    /// A single value sits at the centre, 150. Otherwise points run from 6 to 294; for example,
    /// three values land at 6, 150 and 294.
    /// </summary>
    private string X(int index) => F(Values.Count == 1 ? Width / 2 : Padding + index * (Width - (2 * Padding)) / (Values.Count - 1));

    private double YValue(double value)
    {
        var range = Max - Min;
        // When all values and bounds are equal the range is zero, so everything is drawn at
        // mid-height 35 instead of dividing by zero.
        if (range <= 0)
        {
            return Height / 2;
        }

        // Adding 12% headroom above and below keeps the extreme points off the edges. Larger
        // values get smaller y because SVG y grows downward. With Min 0 and Max 10, pad is 1.2, so
        // 10 maps to 11.61 and 0 maps to 58.39.
        var pad = range * 0.12;
        return Padding + (((Max + pad) - value) / (range + (2 * pad)) * (Height - (2 * Padding)));
    }

    private string Y(double value) => F(YValue(value));

    private string Points => string.Join(" ", Values.Select((value, index) => $"{X(index)},{Y(value)}"));

    private string DotClass(double value)
    {
        // Only values strictly beyond a bound are "out"; a value equal to a bound counts as
        // inside.
        if ((BandLower is { } lower && value < lower) || (BandUpper is { } upper && value > upper))
        {
            return "out";
        }

        return "in";
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in the coordinate strings and allows at
    /// most two decimals.
    /// </summary>
    private static string F(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Values.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "sparkline");
        builder.AddAttribute(2, "viewBox", "0 0 " + Width.ToString() + " " + Height.ToString());
        builder.AddAttribute(3, "role", "img");
        builder.AddAttribute(4, "aria-label", AriaLabel);
        builder.AddAttribute(5, ScopeAttribute);

        if (BandLower.HasValue || BandUpper.HasValue)
        {
            builder.OpenElement(6, "rect");
            builder.AddAttribute(7, "class", "band");
            builder.AddAttribute(8, "x", "0");
            builder.AddAttribute(9, "y", Y(BandUpper ?? Max));
            builder.AddAttribute(10, "width", Width);
            // The band spans from the upper bound, or Max, down to the lower bound, or Min. A
            // lower bound above the upper one would give a negative height, so the height is
            // clamped to 0.
            builder.AddAttribute(11, "height", F(Math.Max(0, YValue(BandLower ?? Min) - YValue(BandUpper ?? Max))));
            builder.AddAttribute(12, ScopeAttribute);
            builder.CloseElement();
        }

        if (BandLower is { } lowerLimit)
        {
            builder.OpenElement(13, "line");
            builder.AddAttribute(14, "class", "limit");
            builder.AddAttribute(15, "x1", "0");
            builder.AddAttribute(16, "x2", Width);
            builder.AddAttribute(17, "y1", Y(lowerLimit));
            builder.AddAttribute(18, "y2", Y(lowerLimit));
            builder.AddAttribute(19, ScopeAttribute);
            builder.CloseElement();
        }

        if (BandUpper is { } upperLimit)
        {
            builder.OpenElement(20, "line");
            builder.AddAttribute(21, "class", "limit");
            builder.AddAttribute(22, "x1", "0");
            builder.AddAttribute(23, "x2", Width);
            builder.AddAttribute(24, "y1", Y(upperLimit));
            builder.AddAttribute(25, "y2", Y(upperLimit));
            builder.AddAttribute(26, ScopeAttribute);
            builder.CloseElement();
        }

        builder.OpenElement(27, "polyline");
        builder.AddAttribute(28, "class", "line");
        builder.AddAttribute(29, "points", Points);
        builder.AddAttribute(30, ScopeAttribute);
        builder.CloseElement();

        for (var index = 0; index < Values.Count; index++)
        {
            var value = Values[index];
            builder.OpenElement(31, "circle");
            builder.AddAttribute(32, "class", "dot " + DotClass(value));
            builder.AddAttribute(33, "cx", X(index));
            builder.AddAttribute(34, "cy", Y(value));
            builder.AddAttribute(35, "r", "3.2");
            builder.AddAttribute(36, ScopeAttribute);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
