/*
 * Draws one parameter's histogram as an SVG chart in a 300×90 view box. OnParametersSet turns the
 * bins and limits into ready-made bar and limit-line records, and BuildRenderTree only writes
 * those records out as rect, title and line elements. Bar heights are scaled so the tallest bin
 * fits, each bar is classed by its bin's midpoint, and limit lines share the bars' x scale.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zalralix.Services.InlineMonitor;

namespace Zalralix.Components.InlineMonitor;

/// <summary>
/// Inline bar histogram of one parameter's distribution, classed by severity
/// against its warning/error limits.
/// </summary>
public class InlineHistogram : ComponentBase
{
    /// <summary>View box width; the SVG scales this to its rendered width.</summary>
    private const double Width = 300;

    /// <summary>View box height.</summary>
    private const double Height = 90;

    /// <summary>Scoped CSS attribute shared by every element of the chart.</summary>
    private const string CssScope = "b-vvzm6nh9q5";

    /// <summary>
    /// Rebuilt on every parameter update; rendering reads only these two lists.
    /// </summary>
    private List<Bar> _bars = new();
    private List<LimitLine> _limitLines = new();

    /// <summary>The histogram's bins, ascending by value.</summary>
    [Parameter] public IReadOnlyList<InlineHistogramBin> Bins { get; set; } = Array.Empty<InlineHistogramBin>();

    /// <summary>Warning and error limits, drawn as reference lines.</summary>
    [Parameter] public InlineLimits Limits { get; set; } = InlineLimits.None;

    /// <summary>Decimal places used for the range labels in each bar's tooltip.</summary>
    [Parameter] public int Decimals { get; set; } = 2;

    /// <summary>Accessible name of the chart.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    protected override void OnParametersSet()
    {
        // With no bins, both lists are cleared so an empty svg renders, and Bins[0] and Max are
        // never reached on an empty list.
        if (Bins.Count == 0)
        {
            _bars = new List<Bar>();
            _limitLines = new List<LimitLine>();
            return;
        }

        // The x range runs from the first bin's start to the last bin's end, so it depends on bins
        // being in ascending order.
        var low = Bins[0].From;
        var high = Bins[Bins.Count - 1].To;
        // The floor of 1 keeps the divisor nonzero, so all-zero counts give zero-height bars.
        var tallest = Math.Max(1, Bins.Max(bin => bin.Count));
        // Decimals 2 gives "F2"; a value outside 0..6 is clamped, so -1 gives "F0".
        string format = "F" + Math.Clamp(Decimals, 0, 6).ToString(CultureInfo.InvariantCulture);

        // Linear map onto the view box: with low 0 and high 10, a value of 5 gives 150.
        double ToX(double value) => (value - low) / (high - low) * Width;

        _bars = Bins.Select(bin =>
        {
            // 88 of the 90-unit height leaves a little headroom above the tallest bar.
            double barHeight = bin.Count / (double)tallest * 88;
            // A bin from 4 to 6 is classified at 5, and the lowercased result becomes the bar's
            // CSS class.
            string kind = Limits.Classify((bin.From + bin.To) / 2).ToString().ToLowerInvariant();
            // Shifting by 0.5 and shrinking the width by 1 leaves a one-unit gap between bars. For
            // bin 0–1 on a 0–10 range, this gives X 0.5 and width 29. Width never drops below 0.5.
            return new Bar(
                X: ToX(bin.From) + 0.5,
                Y: Height - barHeight,
                Width: Math.Max(0.5, ToX(bin.To) - ToX(bin.From) - 1),
                Height: barHeight,
                Kind: kind,
                Title: $"{bin.From.ToString(format, CultureInfo.CurrentCulture)} – {bin.To.ToString(format, CultureInfo.CurrentCulture)}: {bin.Count}");
        }).ToList();

        // Limits that are null are dropped, and the rest keep this order.
        _limitLines = new (double?, string)[]
        {
            (Limits.ErrorLower, "error"),
            (Limits.WarningLower, "warning"),
            (Limits.WarningUpper, "warning"),
            (Limits.ErrorUpper, "error"),
        }.Where(entry => entry.Item1 is not null)
         .Select(entry => new LimitLine(ToX(entry.Item1!.Value), entry.Item2))
         .ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed for each source position, so every bar in the loop reuses
        // 7–16 and diffing can match elements across renders.
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "inline-histogram");
        builder.AddAttribute(2, "viewBox", $"0 0 {Width} {Height}");
        builder.AddAttribute(3, "preserveAspectRatio", "none");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", AriaLabel);
        builder.AddAttribute(6, CssScope);

        foreach (var bar in _bars)
        {
            builder.OpenElement(7, "rect");
            builder.AddAttribute(8, "class", "bar " + bar.Kind);
            builder.AddAttribute(9, "x", F(bar.X));
            builder.AddAttribute(10, "y", F(bar.Y));
            builder.AddAttribute(11, "width", F(bar.Width));
            builder.AddAttribute(12, "height", F(bar.Height));
            builder.AddAttribute(13, CssScope);
            builder.OpenElement(14, "title");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, bar.Title);
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var line in _limitLines)
        {
            builder.OpenElement(17, "line");
            builder.AddAttribute(18, "class", "limit " + line.Kind);
            builder.AddAttribute(19, "x1", F(line.X));
            builder.AddAttribute(20, "x2", F(line.X));
            builder.AddAttribute(21, "y1", "0");
            builder.AddAttribute(22, "y2", Height);
            // This keeps the stroke width steady even though preserveAspectRatio none stretches
            // the drawing.
            builder.AddAttribute(23, "vector-effect", "non-scaling-stroke");
            builder.AddAttribute(24, CssScope);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Invariant culture always writes a dot as the decimal point in SVG attributes, for example
    /// 29.333 becomes "29.33".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private sealed record Bar(double X, double Y, double Width, double Height, string Kind, string Title);

    private sealed record LimitLine(double X, string Kind);
}
