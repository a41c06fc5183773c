using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zalralix.Services.InlineMonitor;

namespace Zalralix.Components.InlineMonitor;

/// <summary>
/// Server-rendered SVG trace for the inline monitor snapshot. It draws the limit lines, the trace,
/// a mark on each warning or error sample and a highlighted latest sample. The markup is
/// deliberately small: a handful of elements, rendered once per parameter update.
/// </summary>
public class InlineTrend : ComponentBase
{
    // Drawing coordinates; the viewBox stretches them to fill the surrounding cell.
    private const double Width = 300d;
    private const double Height = 90d;
    private const double Pad = 6d;

    private List<Point> _points = new();
    private List<LimitLine> _limitLines = new();
    private string _polyline = "";

    [Parameter] public IReadOnlyList<double> Values { get; set; } = Array.Empty<double>();
    [Parameter] public InlineLimits Limits { get; set; } = InlineLimits.None;

    /// <summary>
    /// Accessible label for the SVG.
    /// </summary>
    [Parameter] public string? AriaLabel { get; set; }

    protected override void OnParametersSet()
    {
        // Resets all state on each update so a switch to empty values draws nothing from the
        // previous render.
        _points = new List<Point>();
        _limitLines = new List<LimitLine>();
        _polyline = "";

        if (Values.Count == 0)
        {
            return;
        }

        // Scale against the data plus the limits, so every limit line stays in view.
        var bounds = Limits.Bounds();

        // Bounds may be empty when no limits are set. The MaxValue and MinValue fallbacks then
        // leave the range to the data alone.
        var low = Math.Min(Values.Min(), bounds.DefaultIfEmpty(double.MaxValue).Min());
        var high = Math.Max(Values.Max(), bounds.DefaultIfEmpty(double.MinValue).Max());

        // When every value and every limit is equal, high minus low is near zero, and dividing by
        // it in MapY would give infinite or undefined coordinates.
        if (high - low < 1e-12)
        {
            // A flat trace still has to sit somewhere legible rather than on the bottom edge.
            var magnitude = Math.Abs(low) > 1e-12 ? Math.Abs(low) * 0.05 : 0.5;
            low -= magnitude;
            high += magnitude;
        }

        // Padding top and bottom keeps the extremes off the edges of the cell.
        var margin = (high - low) * 0.08;
        low -= margin;
        high += margin;

        // Inverts the axis because SVG y grows downward, so higher values sit nearer the top.
        // Example: with low 0, high 10 and a value of 10, y is Pad, which is 6.
        double MapY(double value) => Pad + (Height - 2 * Pad) * (1 - (value - low) / (high - low));

        // With one value the step is zero, so the lone point sits at Pad and only the
        // latest-sample circle is drawn.
        var step = Values.Count > 1 ? (Width - 2 * Pad) / (Values.Count - 1) : 0d;

        _points = Values
            .Select((value, index) => new Point(Pad + index * step, MapY(value), Limits.Classify(value)))
            .ToList();

        _polyline = string.Join(" ", _points.Select(point => F(point.X) + "," + F(point.Y)));

        // Lines are drawn only for limits that are set. The names of the limit kinds are used as
        // CSS classes.
        _limitLines = new[] { (Limits.ErrorLower, "error"), (Limits.WarningLower, "warning"),
                              (Limits.WarningUpper, "warning"), (Limits.ErrorUpper, "error") }
            .Where(entry => entry.Item1 != null)
            .Select(entry => new LimitLine(MapY(entry.Item1!.Value), entry.Item2))
            .ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "inline-trend");
        builder.AddAttribute(2, "viewBox", $"0 0 {Width} {Height}");
        builder.AddAttribute(3, "preserveAspectRatio", "none");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", AriaLabel);

        foreach (var line in _limitLines)
        {
            builder.OpenElement(6, "line");
            builder.AddAttribute(7, "class", "limit " + line.Kind);
            builder.AddAttribute(8, "x1", "0");
            builder.AddAttribute(9, "x2", Width);
            builder.AddAttribute(10, "y1", F(line.Y));
            builder.AddAttribute(11, "y2", F(line.Y));
            builder.AddAttribute(12, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        // A polyline needs at least two points, so a single sample is shown only as a circle.
        if (_points.Count > 1)
        {
            builder.OpenElement(13, "polyline");
            builder.AddAttribute(14, "class", "trace");
            builder.AddAttribute(15, "points", _polyline);
            builder.AddAttribute(16, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        foreach (var point in _points.Where(point => point.Severity is InlineSeverity.Warning or InlineSeverity.Error))
        {
            builder.OpenElement(17, "circle");
            builder.AddAttribute(18, "class", "mark " + point.Severity.ToString().ToLowerInvariant());
            builder.AddAttribute(19, "cx", F(point.X));
            builder.AddAttribute(20, "cy", F(point.Y));
            builder.AddAttribute(21, "r", "2.6");
            builder.AddAttribute(22, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        // Drawn after the warning marks so the latest sample sits on top of any mark at the same
        // spot.
        if (_points.Count > 0)
        {
            var last = _points[^1];
            builder.OpenElement(23, "circle");
            builder.AddAttribute(24, "class", "last " + last.Severity.ToString().ToLowerInvariant());
            builder.AddAttribute(25, "cx", F(last.X));
            builder.AddAttribute(26, "cy", F(last.Y));
            builder.AddAttribute(27, "r", "3.4");
            builder.AddAttribute(28, "vector-effect", "non-scaling-stroke");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uses the invariant culture so decimal points never become commas, which would break the SVG
    /// attribute syntax. At most two decimals keeps the markup small.
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private sealed record Point(double X, double Y, InlineSeverity Severity);

    private sealed record LimitLine(double Y, string Kind);
}
