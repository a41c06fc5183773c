/*
 * Draws two profiles as overlaid line curves in an ECharts chart, each with two scatter layers
 * marking its edges, split by whether an edge is sharp. On the first parameter set where both
 * profiles have points, BuildChart creates the options with six series in a fixed order and keeps
 * references to both axes. Later parameter sets compare the profiles, structures, axis names and
 * effective Y bounds against a stored snapshot. Only when something differs does UpdateChart
 * rewrite those six series and the axes in place and push them to the chart.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.SolneLia.Business;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vizor.ECharts;

namespace Zalralix.Components.Compare;

public partial class CompareProfileChart : ComponentBase
{
    /// <summary>
    /// One colour per profile, used for its line and for both of its edge layers, so the markers
    /// read as belonging to that curve.
    /// </summary>
    private const string ColorA = "#7ec8e3";
    private const string ColorB = "#ff9f0a";

    /// <summary>
    /// Returns <c>null</c>, so ECharts falls back to fitting the axis bound to the data.
    /// </summary>
    private static readonly JavascriptFunction AutoAxisBound = new JavascriptFunction("function () { return null; }");

    [Parameter] public IReadOnlyList<GraphCoord>? ProfileA { get; set; }

    [Parameter] public IReadOnlyList<GraphCoord>? ProfileB { get; set; }

    [Parameter] public string LabelA { get; set; } = "A";

    [Parameter] public string LabelB { get; set; } = "B";

    [Parameter] public string XAxisName { get; set; } = "";

    [Parameter] public string YAxisName { get; set; } = "";

    /// <summary>
    /// 0 (the default) lets the Y axis auto-fit the profiles.
    /// </summary>
    [Parameter] public double YAxisMax { get; set; }

    /// <summary>
    /// An explicit Y-axis minimum.
    /// </summary>
    [Parameter] public double? YAxisMin { get; set; }

    /// <summary>
    /// An explicit Y-axis range; when set it supersedes <see cref="YAxisMax"/> and <see cref="YAxisMin"/>.
    /// </summary>
    [Parameter] public (double Min, double Max)? YAxisRange { get; set; }

    /// <summary>
    /// The range minimum if a range is given, else YAxisMin; null means the axis auto-fits.
    /// </summary>
    private double? EffectiveYMin => YAxisRange?.Min ?? YAxisMin;

    /// <summary>
    /// Example: with no range and YAxisMax 0 the result is null (auto-fit); YAxisMax 5 gives 5;
    /// range (1, 10) gives 10 whatever YAxisMax is. A negative YAxisMax is treated like 0.
    /// </summary>
    private double? EffectiveYMax => YAxisRange?.Max ?? (YAxisMax > 0 ? YAxisMax : null);

    /// <summary>
    /// Geometric structure of profile A — its edges are drawn as markers above the curve.
    /// </summary>
    [Parameter] public ProfileStructure? StructureA { get; set; }

    /// <summary>
    /// Geometric structure of profile B — its edges are drawn as markers above the curve.
    /// </summary>
    [Parameter] public ProfileStructure? StructureB { get; set; }

    private ChartOptions? Options { get; set; }

    /// <summary>
    /// UpdateChart does nothing while this is null.
    /// </summary>
    private EChart? _echart;
    /// <summary>
    /// Kept so UpdateChart can change the name and bounds on the same axis objects the options
    /// hold.
    /// </summary>
    private XAxis? _xAxis;
    private YAxis? _yAxis;
    /// <summary>
    /// Snapshot of the inputs last handled, compared in OnParametersSetAsync to skip redundant
    /// updates.
    /// </summary>
    private (IReadOnlyList<GraphCoord>? A, IReadOnlyList<GraphCoord>? B, ProfileStructure? SA, ProfileStructure? SB)? _rendered;
    private (string X, string Y, double? Min, double? Max)? _renderedAxes;

    /// <summary>
    /// Supplies the localized suffixes for the edge layer names.
    /// </summary>
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    protected override async Task OnParametersSetAsync()
    {
        // BuildChart leaves Options null when a profile is missing or empty. This branch therefore
        // runs again on each later parameter set until both profiles have points, and the snapshot
        // is recorded either way.
        if (Options == null)
        {
            BuildChart();
            _rendered = (ProfileA, ProfileB, StructureA, StructureB);
            _renderedAxes = (XAxisName, YAxisName, EffectiveYMin, EffectiveYMax);
            return;
        }

        // Profiles and structures are compared by reference only, so a caller that mutates a list or structure
        // in place and passes the same instance gets no redraw; a new instance is needed.
        if (_rendered.HasValue && ReferenceEquals(_rendered.Value.A, ProfileA) && ReferenceEquals(_rendered.Value.B, ProfileB)
            && ReferenceEquals(_rendered.Value.SA, StructureA) && ReferenceEquals(_rendered.Value.SB, StructureB)
            && _renderedAxes == (XAxisName, YAxisName, EffectiveYMin, EffectiveYMax))
            return;
        // The snapshot is replaced before UpdateChart runs, so these parameters count as handled
        // even if UpdateChart returns early.
        _rendered = (ProfileA, ProfileB, StructureA, StructureB);
        _renderedAxes = (XAxisName, YAxisName, EffectiveYMin, EffectiveYMax);
        await UpdateChart();
    }

    private static List<object> ToData(IReadOnlyList<GraphCoord>? line)
    {
        // Each point becomes a two-element [X, Y] array, a form ECharts accepts for value-axis
        // data; a null profile gives an empty list, which clears the series.
        return line?.Select(p => (object)new[] { p.X, p.Y }).ToList() ?? new List<object>();
    }

    private static List<object> ToEdgeData(ProfileStructure? structure, bool sharp)
    {
        if (structure == null)
            return new List<object>();
        // With sharp true, edges whose form is Sharp are kept; with false, every other form is
        // kept, so each edge lands in exactly one of the two layers.
        return structure.Edges
            .Where(edge => (edge.Edge.Form == ProfileMotifCalculations.EdgeForm.Sharp) == sharp)
            .Select(edge => (object)new[] { edge.X, edge.Y })
            .ToList();
    }

    private async Task UpdateChart()
    {
        // Relies on BuildChart's six-series order. Before the chart has been built, nothing is
        // sent.
        if (_echart == null || Options?.Series == null || Options.Series.Count < 6)
            return;
        // JSDisconnectedException, which Blazor raises for interop calls after the browser
        // connection is gone, is swallowed so a late update does not surface as an error.
        try
        {
            // Series 0/1 are the profile lines; 2/3 profile A's round/sharp edge markers;
            // 4/5 profile B's.
            if (Options.Series[0] is LineSeries lineA)
                lineA.Data = ToData(ProfileA);

            if (Options.Series[1] is LineSeries lineB)
                lineB.Data = ToData(ProfileB);

            if (Options.Series[2] is ScatterSeries edgeAR)
                edgeAR.Data = ToEdgeData(StructureA, false);

            if (Options.Series[3] is ScatterSeries edgeAS)
                edgeAS.Data = ToEdgeData(StructureA, true);

            if (Options.Series[4] is ScatterSeries edgeBR)
                edgeBR.Data = ToEdgeData(StructureB, false);

            if (Options.Series[5] is ScatterSeries edgeBS)
                edgeBS.Data = ToEdgeData(StructureB, true);

            if (_xAxis != null)
                _xAxis.Name = XAxisName;

            if (_yAxis != null)
            {
                _yAxis.Name = YAxisName;
                // Unlike BuildChart, which leaves an unset bound null, this assigns AutoAxisBound,
                // so a bound set earlier is replaced by auto-fit.
                _yAxis.Min = EffectiveYMin.HasValue ? (NumberOrStringOrFunction)EffectiveYMin.Value : AutoAxisBound;
                _yAxis.Max = EffectiveYMax.HasValue ? (NumberOrStringOrFunction)EffectiveYMax.Value : AutoAxisBound;
            }

            await _echart.UpdateAsync(false);
        }
        catch (Microsoft.JSInterop.JSDisconnectedException)
        {
        }
    }

    private void BuildChart()
    {
        // Both profiles must have points; otherwise no options are built and OnParametersSetAsync
        // tries again on the next parameter set.
        if (ProfileA == null || ProfileB == null || ProfileA.Count == 0 || ProfileB.Count == 0)
            return;

        _xAxis = new XAxis
        {
            Type = AxisType.Value,
            Name = XAxisName,
            NameGap = 26,
            NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
            NameLocation = NameLocation.Middle,
            AxisLabel = new AxisLabel { Color = "#808080" },
            SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
        };

        _yAxis = new YAxis
        {
            Type = AxisType.Value,
            Name = YAxisName,
            NameGap = 28,
            NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
            NameLocation = NameLocation.Middle,
            AxisLabel = new AxisLabel { Color = "#808080" },
            AxisLine = new AxisLine { OnZero = false },
            // Explicit range wins; else the fixed bound; else auto-fit.
            Min = EffectiveYMin.HasValue ? (NumberOrStringOrFunction)EffectiveYMin.Value : null,
            SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
            Max = EffectiveYMax.HasValue ? (NumberOrStringOrFunction)EffectiveYMax.Value : null
        };

        // The legend data lists only the two profile labels, so the four edge layers are left out
        // of the legend.
        var config = new ChartOptions
        {
            Tooltip = new Tooltip
            {
                Trigger = TooltipTrigger.Axis
            },
            Legend = new Legend
            {
                Top = "0",
                TextStyle = new TextStyle { Color = "#808080" },
                Data = new[] { LabelA, LabelB }
            },
            Grid = new Grid
            {
                Left = "48",
                Right = "24",
                Bottom = "36",
                Top = "36",
                ContainLabel = true
            },
            XAxis = _xAxis,
            YAxis = _yAxis,
            Series = new List<ISeries>
            {
                new LineSeries
                {
                    // The order of these series must match UpdateChart's index mapping: 0 and 1
                    // are the lines, 2 and 3 are A's round and sharp edges, and 4 and 5 are B's.
                    Name = LabelA,
                    Data = ToData(ProfileA),
                    AnimationDuration = 100,
                    ShowSymbol = false,
                    Smooth = false,
                    LineStyle = new LineStyle { Width = 2, Color = ColorA },
                    ItemStyle = new ItemStyle { Color = ColorA }
                },
                new LineSeries
                {
                    Name = LabelB,
                    Data = ToData(ProfileB),
                    AnimationDuration = 100,
                    ShowSymbol = false,
                    Smooth = false,
                    LineStyle = new LineStyle { Width = 2, Color = ColorB },
                    ItemStyle = new ItemStyle { Color = ColorB }
                },
                EdgeSeries(LabelA + " · " + L["Edge (round)"].Value, ColorA, false, StructureA),
                EdgeSeries(LabelA + " · " + L["Edge (sharp)"].Value, ColorA, true, StructureA),
                EdgeSeries(LabelB + " · " + L["Edge (round)"].Value, ColorB, false, StructureB),
                EdgeSeries(LabelB + " · " + L["Edge (sharp)"].Value, ColorB, true, StructureB)
            }
        };

        // Assigned last, so Options stays null unless the whole configuration was built.
        Options = config;
    }

    /// <summary>
    /// A scatter layer marking a profile's edges — a hollow ring for round, a filled dot for
    /// sharp — drawn over its profile line in the profile's colour.
    /// </summary>
    private static ScatterSeries EdgeSeries(string name, string color, bool sharp, ProfileStructure? structure) => new ScatterSeries
    {
        Name = name,
        Data = ToEdgeData(structure, sharp),
        Symbol = sharp ? "circle" : "emptyCircle",
        SymbolSize = 9,
        ItemStyle = sharp
            ? new ItemStyle { Color = color }
            : new ItemStyle { Color = color, BorderColor = color, BorderWidth = 2 },
        Animation = false
    };
}
