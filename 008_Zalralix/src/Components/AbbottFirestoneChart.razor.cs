/*
 * Draws one or two curves as line series in an ECharts chart placed inside a ChartHost, with the x
 * axis fixed to 0–100. OnParametersSetAsync chooses between two paths. BuildChart creates a new
 * ChartOptions object, which the next render passes to EChart. UpdateChart replaces the series
 * data on the existing options and pushes it through the captured EChart reference. _builtWithB
 * and _rendered carry state between parameter sets: whether the current options include a second
 * series, and which curve instances were last applied. When CurveA is null or empty, Options is
 * null and only the style block renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Vizor.ECharts;
using Zalralix.Services;

namespace Zalralix.Components;

/// <summary>
/// Abbott–Firestone (bearing area curve) chart. Feed it only the curves of interest:
/// pass one curve for a single-curve view, or two for an overlay.
/// </summary>
public class AbbottFirestoneChart : ComponentBase
{
    /// <summary>
    /// ColorA is used for both the line and the item style of series A, so its legend and tooltip
    /// markers match the line; ColorB does the same for series B.
    /// </summary>
    private const string ColorA = "#7ec8e3";
    private const string ColorB = "#ff9f0a";

    [Parameter]
    public string LabelA { get; set; } = "A";

    [Parameter]
    public string LabelB { get; set; } = "B";

    [Parameter]
    public IReadOnlyList<GraphCoord>? CurveA { get; set; }

    [Parameter]
    public IReadOnlyList<GraphCoord>? CurveB { get; set; }

    [Parameter]
    public string XAxisName { get; set; } = "";

    [Parameter]
    public string YAxisName { get; set; } = "";

    /// <summary>
    /// A bare pixel number, because the host style appends "px" to it. For example, "400" yields
    /// "height: 400px" and a --chart-min-height of 400px.
    /// </summary>
    [Parameter]
    public string Height { get; set; } = "400";

    private ChartOptions? Options { get; set; }

    /// <summary>
    /// Filled by the reference capture once EChart has rendered and null before that, so an
    /// in-place update attempted earlier is skipped.
    /// </summary>
    private EChart? _echart;
    /// <summary>
    /// Recorded by BuildChart. If CurveB's presence no longer matches it, the series count is wrong
    /// and a full rebuild is needed.
    /// </summary>
    private bool _builtWithB;
    /// <summary>
    /// Compared by reference only, so a curve list that is changed in place and passed again as the
    /// same instance does not refresh the chart.
    /// </summary>
    private (IReadOnlyList<GraphCoord>? A, IReadOnlyList<GraphCoord>? B)? _rendered;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no options the ChartHost and EChart are left out of the render tree, which also
        // leaves _echart holding whatever reference it last captured.
        if (Options != null)
        {
            __builder.OpenComponent<ChartHost>(0);
            __builder.AddComponentParameter(1, "Class", "abbott-chart-host");
            // The CSS variable gets the same pixel height as the host.
            __builder.AddComponentParameter(2, "Style", (string?)$"flex: 0 0 auto; height: {Height}px; --chart-min-height: {Height}px;");
            __builder.AddAttribute(3, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<EChart>(4);
                __builder2.AddComponentParameter(5, "Options", Options);
                __builder2.AddComponentParameter(6, "CssClass", "abbott-chart");
                __builder2.AddComponentParameter(7, "Width", "100%");
                __builder2.AddComponentParameter(8, "Height", "100%");
                __builder2.AddComponentReferenceCapture(9, (object __value) => {
                    _echart = (EChart)__value;
                });
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        __builder.AddMarkupContent(10, @"<style>
    .abbott-chart-host {
        margin-top: 4px;
        overflow: hidden;
        /* As a flex child the host would otherwise be squeezed below its explicit height when
           content that computes late (direction rose) appears underneath, clipping the chart. */
        flex-shrink: 0;
    }
</style>");
    }

    /// <summary>
    /// A full rebuild is needed on first use, whenever CurveA is null, and whenever CurveB appears
    /// or goes away. In every other case only the series data is swapped, and only if a curve
    /// reference changed.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Example: if the chart was built with one curve and CurveB now arrives, true != false
        // forces a rebuild that adds the second series. A null CurveA also rebuilds, and
        // BuildChart then clears Options.
        if (Options == null || CurveA == null || (CurveB != null) != _builtWithB)
        {
            BuildChart();
            _rendered = (CurveA, CurveB);
            return;
        }

        // Both curves must be the very same instances as last time for the update to be skipped; a
        // new list with equal points still triggers UpdateChart.
        if (_rendered is { } rendered
            && ReferenceEquals(rendered.A, CurveA) && ReferenceEquals(rendered.B, CurveB))
        {
            return;
        }

        _rendered = (CurveA, CurveB);
        await UpdateChart();
    }

    /// <summary>
    /// Each point becomes a two-element [x, y] array for the value-type x axis. A null curve gives
    /// an empty list, which empties series B.
    /// </summary>
    private static List<object> ToData(IReadOnlyList<GraphCoord>? curve)
        => curve?.Select(p => (object)new[] { p.X, p.Y }).ToList() ?? [];

    private async Task UpdateChart()
    {
        // UpdateChart is only reached after a rebuild has set Options, but _echart can still be
        // null until the chart has rendered.
        if (_echart == null || Options?.Series == null || CurveA == null)
            return;

        try
        {
            // Index 0 is series A and index 1 is series B, the order in which BuildChart adds
            // them. The existing series objects are changed in place and then sent with
            // UpdateAsync.
            if (Options.Series[0] is LineSeries seriesA)
                seriesA.Data = ToData(CurveA);

            if (Options.Series.Count > 1 && Options.Series[1] is LineSeries seriesB)
                seriesB.Data = ToData(CurveB);

            await _echart.UpdateAsync();
        }
        catch (Microsoft.JSInterop.JSDisconnectedException)
        {
        }
    }

    private void BuildChart()
    {
        // An empty CurveA also clears Options. Because Options is then null, every later parameter
        // set goes down the rebuild path again.
        if (CurveA == null || CurveA.Count == 0)
        {
            Options = null;
            return;
        }

        _builtWithB = CurveB != null;

        var seriesA = new LineSeries
        {
            Name = LabelA,
            Data = ToData(CurveA),
            AnimationDuration = 100d,
            ShowSymbol = false,
            Smooth = false,
            LineStyle = new LineStyle
            {
                Width = 2,
                Color = ColorA,
            },
            ItemStyle = new ItemStyle { Color = ColorA },
        };

        var seriesB = CurveB != null ? new LineSeries
        {
            Name = LabelB,
            Data = ToData(CurveB),
            AnimationDuration = 100d,
            ShowSymbol = false,
            Smooth = false,
            LineStyle = new LineStyle
            {
                Width = 2,
                Color = ColorB,
            },
            ItemStyle = new ItemStyle { Color = ColorB },
        } : null;

        // Only the two-curve view gets a legend, and the grid's top margin grows from 24 to 36 to
        // make room for it at the top.
        Options = new ChartOptions
        {
            Tooltip = new Tooltip
            {
                Trigger = TooltipTrigger.Axis,
            },
            Legend = CurveB != null ? new Legend
            {
                Top = "0",
                TextStyle = new TextStyle
                {
                    Color = "#808080",
                },
            } : null,
            Grid = new Grid
            {
                Left = "48",
                Right = "24",
                Bottom = "40",
                Top = CurveB == null ? "24" : "36",
                ContainLabel = true,
            },
            XAxis = new XAxis
            {
                Type = AxisType.Value,
                Name = XAxisName,
                NameGap = 28,
                Min = 0d,
                Max = 100d,
                NameTextStyle = new NameTextStyle
                {
                    FontWeight = FontWeight.Bold,
                    Color = "#808080"
                },
                NameLocation = NameLocation.Middle,
                AxisLabel = new AxisLabel
                {
                    Color = "#808080",
                },
                SplitLine = new SplitLine
                {
                    LineStyle = new LineStyle
                    {
                        Color = "#7e7e7e8f"
                    }
                },
            },
            YAxis = new YAxis
            {
                Type = AxisType.Value,
                Name = YAxisName,
                NameGap = 28,
                NameLocation = NameLocation.Middle,
                NameTextStyle = new NameTextStyle
                {
                    FontWeight = FontWeight.Bold,
                    Color = "#808080"
                },
                AxisLabel = new AxisLabel
                {
                    Color = "#808080",
                },
                AxisLine = new AxisLine
                {
                    OnZero = false,
                },
                SplitLine = new SplitLine
                {
                    LineStyle = new LineStyle
                    {
                        Color = "#7e7e7e8f"
                    }
                },
            },
            Series = seriesB != null
                ? new List<ISeries> { seriesA, seriesB }
                : new List<ISeries> { seriesA },
        };
    }
}
