/*
 * Draws a profile line as an ECharts chart, with markers for round and sharp edges, colouring by
 * zone along x, and a single highlighted marker point. The first parameter set that carries a
 * non-empty line builds the chart options. Later parameter sets compare a snapshot of the inputs,
 * rewrite the data of the existing series in place and push the options to the chart. After
 * rendering, a JS module is imported and registered under a class name unique to this instance, so
 * a click calls OnChartClicked, which finds the nearest point and raises MarkerIndexChanged.
 * Disposal releases the module and the .NET reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.SolneLia.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vizor.ECharts;
using static Jalsavo.SolneLia.Business.ProfileMotifCalculations;

namespace Zalralix.Components;

/// <summary>
/// Profile chart for the glossiness report.  Clicking the chart emits the nearest profile
/// point's index to the parent for playback.
/// </summary>
public class ProfileChart : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>
    /// Compared by reference when parameters change, so the parent must pass a new list for a
    /// redraw; the click search and the zone bounds also assume X runs steadily up or steadily
    /// down.
    /// </summary>
    [Parameter] public IReadOnlyList<GraphCoord>? ProfileLine { get; set; }
    /// <summary>
    /// A null or out-of-range index gives an empty marker series rather than an error.
    /// </summary>
    [Parameter] public int? MarkerIndex { get; set; }
    /// <summary>
    /// The JS click handler is registered only once this callback has a delegate.
    /// </summary>
    [Parameter] public EventCallback<int> MarkerIndexChanged { get; set; }

    /// <summary>
    /// The motif recognised along <see cref="ProfileLine"/> — its structure partitions the
    /// line into typed zones.
    /// </summary>
    [Parameter] public ProfileStructure? Structure { get; set; }

    /// <summary>
    /// Axis captions for the selected gloss profile type.
    /// </summary>
    [Parameter] public string XAxisName { get; set; } = "Degrees [°]";
    [Parameter] public string YAxisName { get; set; } = "Value";

    /// <summary>
    /// Fixed y-axis bounds, so the graph stays comparable between measurements.  A
    /// non-positive <see cref="YAxisMax"/> leaves the upper bound automatic.  Overridden by
    /// <see cref="YAxisRange"/> when that is set.
    /// </summary>
    [Parameter] public double? YAxisMin { get; set; } = 0;
    [Parameter] public double YAxisMax { get; set; } = 100;

    /// <summary>
    /// Explicit y-axis range; when set it replaces <see cref="YAxisMin"/>/<see cref="YAxisMax"/>.
    /// </summary>
    [Parameter] public (double Min, double Max)? YAxisRange { get; set; }

    /// <summary>
    /// ECharts component of the profile chart, captured on render.
    /// </summary>
    private EChart? _echart;
    /// <summary>
    /// Stays null until a non-empty ProfileLine arrives; after that the same instance is kept, and
    /// UpdateChart changes it in place.
    /// </summary>
    private ChartOptions? Options { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Options != null)
        {
            // The chart host is rendered only once Options exists, and the style block below is
            // emitted in either case.
            builder.OpenComponent<ChartHost>(0);
            builder.AddComponentParameter(1, "Class", "profile-chart-host");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<EChart>(3);
                content.AddComponentParameter(4, "Options", Options);
                // The per-instance class lets the JS module find this chart's element when several
                // charts share a page.
                content.AddComponentParameter(5, "CssClass", "profile-chart " + _chartClass);
                content.AddComponentParameter(6, "Width", "100%");
                content.AddComponentParameter(7, "Height", "100%");
                // UpdateChart needs this reference, so it does nothing before the first render has
                // captured it.
                content.AddComponentReferenceCapture(8, value => _echart = (EChart)value);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.AddMarkupContent(9, "<style>\r\n    .profile-chart-host {\r\n        margin-top: 8px;\r\n    }\r\n</style>");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration waits until the chart is rendered and someone listens; if the callback only
        // gains a delegate later, registration happens on that later render.
        if (_pickRegistered || Options == null || !MarkerIndexChanged.HasDelegate)
            return;
        // Import or register failures are swallowed, so the chart still renders but clicks do
        // nothing.
        try
        {
            _objRef ??= DotNetObjectReference.Create(this);
            _jsModule ??= await Js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Zalralix/Components/ProfileChart.razor.js");
            // Set before the register call, so a later render does not try again even if that call
            // throws.
            _pickRegistered = true;
            await _jsModule.InvokeVoidAsync("register", _chartClass, _objRef);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Called from JS on a single left-click on the plot area (<paramref name="x"/> is in the
    /// x-axis' data units — degrees for this graph).  Finds the nearest profile point and
    /// pushes its index to the parent, which plays it back as the persistent cursor.
    /// </summary>
    [JSInvokable]
    public async Task OnChartClicked(double x)
    {
        var line = ProfileLine;
        // A null or empty line raises no callback.
        if (line is not { Count: > 0 }) return;
        // The direction comes from the two endpoints, so the search works for ascending and
        // descending X.
        var increasing = line[^1].X >= line[0].X;
        int lo = 0, hi = line.Count - 1;
        // Narrows lo and hi until they are neighbours around x. Example with X = 0, 10, 20, 30 and
        // x = 14: mid 1 (10 < 14) sets lo = 1, mid 2 (20 ≥ 14) sets hi = 2, and the loop stops.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if ((line[mid].X < x) == increasing) lo = mid;
            else hi = mid;
        }

        // Picks the closer neighbour, and a tie goes to lo; above, |10−14| = 4 beats |20−14| = 6,
        // giving index 1. With a single point lo = hi = 0, and an x beyond either end lands on
        // that endpoint.
        int idx = Math.Abs(line[lo].X - x) <= Math.Abs(line[hi].X - x) ? lo : hi;
        await MarkerIndexChanged.InvokeAsync(idx);
    }

    /// <summary>
    /// Disposes the module with any exception ignored, then drops the .NET reference so JS can no
    /// longer call back into this instance.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_jsModule != null)
                await _jsModule.DisposeAsync();
        }
        catch { }
        _objRef?.Dispose();
    }

    /// <summary>
    /// Effective bounds: <see cref="YAxisRange"/> when given, otherwise the fixed bounds.
    /// </summary>
    private double? EffectiveYMin => YAxisRange is { } r ? r.Min : YAxisMin;
    /// <summary>
    /// A YAxisRange maximum is used as given, while a non-positive YAxisMax becomes null, which
    /// means automatic.
    /// </summary>
    private double? EffectiveYMax => YAxisRange is { } r ? r.Max : (YAxisMax <= 0 ? null : (double?)YAxisMax);

    protected override async Task OnParametersSetAsync()
    {
        // Each parameter set retries the build until a non-empty line arrives; the first render
        // then shows the initial data, so no update is pushed here.
        if (Options == null)
        {
            BuildChart();
            _rendered = (ProfileLine, MarkerIndex, Structure, EffectiveYMin, EffectiveYMax, XAxisName, YAxisName);
            return;
        }

        // Lines and structures are compared by reference and the rest by value; if nothing
        // changed, the JS round trip is skipped.
        if (_rendered is (var line, var index, var structure, var yMin, var yMax, var xName, var yName)
            && ReferenceEquals(line, ProfileLine) && index == MarkerIndex
            && ReferenceEquals(structure, Structure) && yMin == EffectiveYMin && yMax == EffectiveYMax
            && xName == XAxisName && yName == YAxisName)
            return;

        // Recorded before updating, so the next comparison uses these values whether or not the
        // update reached the chart.
        _rendered = (ProfileLine, MarkerIndex, Structure, EffectiveYMin, EffectiveYMax, XAxisName, YAxisName);
        await UpdateChart();
    }

    private async Task UpdateChart()
    {
        if (_echart == null || ProfileLine == null || Options?.Series?[0] == null) return;

        try
        {
            // Indexes 0 to 3 rely on the series order built in BuildChart: profile line, round
            // edges, sharp edges, marker. Reordering one means changing both.
            if (Options?.Series?[0] is LineSeries line)
                line.Data = BuildLineData();
            if (Options?.Series?[1] is ScatterSeries rounded)
                rounded.Data = BuildEdgeData(false);
            if (Options?.Series?[2] is ScatterSeries sharp)
                sharp.Data = BuildEdgeData(true);
            if (Options?.Series?[3] is LineSeries marker)
                marker.Data = MarkerData();
            // Zones are rebuilt because both the line's extent and the structure may have changed.
            if (Options?.VisualMap is PiecewiseVisualMap piecewise)
                piecewise.Pieces = BuildZonePieces();
            var xAxis = Options?.XAxis;
            if (xAxis is not null)
                xAxis.Name = XAxisName;
            var yAxis = Options?.YAxis;
            if (yAxis is not null)
            {
                yAxis.Name = YAxisName;
                // An automatic bound is sent as the AutoAxisBound function, not as a number.
                yAxis.Min = EffectiveYMin is { } min ? (NumberOrStringOrFunction)min : (NumberOrStringOrFunction)AutoAxisBound;
                yAxis.Max = EffectiveYMax is { } max ? (NumberOrStringOrFunction)max : (NumberOrStringOrFunction)AutoAxisBound;
            }

            await _echart.UpdateAsync(false);
        }
        catch (JSDisconnectedException)
        {
            // circuit/handle torn down mid-render (navigation / hot-reload) -- ignore.
        }
    }

    /// <summary>
    /// Yields one [x, y] pair for the marked point, or nothing.
    /// </summary>
    private List<object> MarkerData()
    {
        if (ProfileLine is null || MarkerIndex is not { } index || index < 0 || index >= ProfileLine.Count)
            return [];

        var point = ProfileLine[index];
        return [new[] { point.X, point.Y }];
    }

    /// <summary>
    /// Each point becomes an [X, Y] array, the pair form ECharts reads as one data item.
    /// </summary>
    private List<object> BuildLineData()
        => ProfileLine?.Select(p => (object)new[] { p.X, p.Y }).ToList() ?? [];

    private List<object> BuildEdgeData(bool sharp)
    {
        if (Structure is null) return [];
        // The sharp flag splits the edges: true keeps Sharp forms and false keeps every other
        // form, so the two scatter series never share an edge.
        return Structure.Edges
            .Where(edge => (edge.Edge.Form == EdgeForm.Sharp) == sharp)
            .Select(edge => (object)new[] { edge.X, edge.Y })
            .ToList();
    }

    private List<VisualMapPiece> BuildZonePieces()
    {
        var count = ProfileLine?.Count ?? 0;
        // Bounds come from the endpoints; an empty line falls back to 0 to 1.
        var lowX = count > 0 ? Math.Min(ProfileLine![0].X, ProfileLine.Last().X) : 0d;
        var highX = count > 0 ? Math.Max(ProfileLine![0].X, ProfileLine.Last().X) : 1d;
        // Half a sample, so a zone's last flat-end sample lands inside it rather than on
        // its boundary.
        var pad = count > 1 ? (highX - lowX) / (2d * (count - 1)) : 0d;

        // With no structure, a single base-coloured piece covers the whole line with a margin of 1
        // on each side.
        if (Structure is null)
            return [new VisualMapPiece { Min = lowX - 1d, Max = highX + 1d, Color = (ColorArray)BaseColor }];

        var zones = Structure.Zones;
        var pieces = new List<VisualMapPiece>(zones.Count + 2);
        // Starts 1 below the line so the first gap piece reaches past the first sample; zones are
        // expected in rising X order.
        var cursor = lowX - 1d;
        for (var i = 0; i < zones.Count; i++)
        {
            var span = zones[i];
            var spanLow = Math.Min(span.StartX, span.EndX);
            var spanHigh = Math.Max(span.StartX, span.EndX);
            // Gaps between zones are filled with the base colour, and a zone starting below the
            // cursor is clipped to begin at it.
            if (spanLow > cursor)
            {
                pieces.Add(new VisualMapPiece { Min = cursor, Max = spanLow, Color = (ColorArray)BaseColor });
                cursor = spanLow;
            }
            // Stretch towards the next zone by up to half a sample, so this zone's last
            // flat-end sample lands inside it rather than on its boundary (a zero-width
            // colour stop).
            var end = i < zones.Count - 1
                ? Math.Max(spanHigh, Math.Min(spanHigh + pad, Math.Min(zones[i + 1].StartX, zones[i + 1].EndX)))
                : spanHigh;
            // Keeps the piece width positive when the zone collapsed behind the cursor, as long as
            // the pad is non-zero.
            if (end <= cursor) end = cursor + pad;
            // Top and Valley get their own colours; any other kind shares the blue.
            var color = span.Zone.Kind switch
            {
                ProfileZoneKind.Top => "#d85a30",
                ProfileZoneKind.Valley => "#1d9e75",
                _ => "#378add",
            };
            pieces.Add(new VisualMapPiece { Min = cursor, Max = end, Color = (ColorArray)color });
            cursor = end;
        }
        // Closes the range to 1 past the line so every x maps to a piece.
        if (cursor < highX + 1d)
            pieces.Add(new VisualMapPiece { Min = cursor, Max = highX + 1d, Color = (ColorArray)BaseColor });
        return pieces;
    }

    private void BuildChart()
    {
        // Does nothing once built; an empty line leaves Options null so a later parameter set can
        // build the chart.
        if (Options != null) return;
        if (ProfileLine == null || ProfileLine.Count == 0)
        {
            Options = null;
            return;
        }

        // The hidden piecewise map colours series 0 by dimension 0, so the zone pieces tint the
        // profile line by x, and any x outside them takes the base colour.
        Options = new ChartOptions
        {
            Tooltip = new Tooltip { Trigger = TooltipTrigger.Axis },
            Grid = new Grid { Left = "48", Right = "24", Bottom = "40", Top = "32", ContainLabel = true },
            XAxis = new XAxis
            {
                Type = AxisType.Value,
                Name = XAxisName,
                NameGap = 28,
                NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
                NameLocation = NameLocation.Middle,
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
            },
            YAxis = new YAxis
            {
                Type = AxisType.Value,
                Name = YAxisName,
                NameGap = 28,
                NameLocation = NameLocation.Middle,
                NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
                AxisLabel = new AxisLabel { Color = "#808080" },
                AxisLine = new AxisLine { OnZero = false },
                Min = EffectiveYMin is { } yMin ? (NumberOrStringOrFunction)yMin : null,
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
                Max = EffectiveYMax is { } yMax ? (NumberOrStringOrFunction)yMax : null,
            },
            DataZoom =
            [
                new InsideDataZoom { Start = 0, End = 100, FilterMode = DataZoomFilterMode.None, XAxisIndex = 0 },
                new InsideDataZoom { Start = 0, End = 100, FilterMode = DataZoomFilterMode.None, YAxisIndex = 0 },
            ],
            VisualMap = new PiecewiseVisualMap
            {
                Show = false,
                Dimension = 0,
                SeriesIndex = 0,
                Pieces = BuildZonePieces(),
                OutOfRange = new OutOfRange { Color = new Color[] { BaseColor } },
            },
            Series =
            [
                new LineSeries
                {
                    // Series names go through the localizer and label the series in the tooltip.
                    Name = L["Profile"].Value,
                    Data = BuildLineData(),
                    AnimationDuration = 100,
                    ShowSymbol = false,
                    Smooth = false,
                    LineStyle = new LineStyle { Width = 2 },
                },
                new ScatterSeries
                {
                    Name = L["Edge (round)"].Value,
                    Data = BuildEdgeData(false),
                    Symbol = "emptyCircle",
                    SymbolSize = 9,
                    ItemStyle = new ItemStyle { Color = EdgeColor, BorderColor = EdgeColor, BorderWidth = 2 },
                    Animation = false,
                },
                new ScatterSeries
                {
                    Name = L["Edge (sharp)"].Value,
                    Data = BuildEdgeData(true),
                    Symbol = "circle",
                    SymbolSize = 9,
                    ItemStyle = new ItemStyle { Color = EdgeColor },
                    Animation = false,
                },
                new LineSeries
                {
                    Name = "Marker",
                    Data = MarkerData(),
                    ShowSymbol = true,
                    SymbolSize = 11,
                    AnimationDuration = 100,
                    LineStyle = new LineStyle { Width = 0 },
                    ItemStyle = new ItemStyle { Color = "#c62828" },
                    Z = 10,
                },
            ],
        };
    }

    private const string BaseColor = "#7ec8e3";
    private const string EdgeColor = "#d4537e";

    /// <summary>
    /// A fresh Guid per instance keeps each chart's element and click registration separate.
    /// </summary>
    private readonly string _chartClass = $"profile-chart-{Guid.NewGuid():N}";

    /// <summary>
    /// Axis-bound stand-in for an automatic bound: returning <c>null</c> lets ECharts
    /// auto-compute the range.
    /// </summary>
    private static readonly JavascriptFunction AutoAxisBound = new("function () { return null; }");

    /// <summary>
    /// Imported on the first registration and reused afterwards; disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _jsModule;
    /// <summary>
    /// Passed to JS so clicks can invoke OnChartClicked; disposing it stops those calls.
    /// </summary>
    private DotNetObjectReference<ProfileChart>? _objRef;
    private bool _pickRegistered;
    /// <summary>
    /// Snapshot of the inputs last applied to the chart; OnParametersSetAsync compares against it
    /// to skip updates when nothing changed.
    /// </summary>
    private (IReadOnlyList<GraphCoord>? Line, int? Index, ProfileStructure? Structure, double? YMin, double? YMax, string XName, string YName)? _rendered;
}
