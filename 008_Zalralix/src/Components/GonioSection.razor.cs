/*
 * Plots gloss against angle for one measurement, for the standard that RowStandard finds for it
 * and for the other selected measurements, and lists each curve's reported gloss, haze and Rspec
 * in a table beside the chart. Load runs when the Measurement instance changes, and after a 150 ms
 * pause following selection or reference events. It gathers the measurements into Rows, reads the
 * angle bands, and calls Rebuild, which builds the chart options and bumps the key that recreates
 * the chart. BuildRenderTree draws from Rows, _ranges and _standardId, and Export writes the same
 * Rows to CSV.
 */
using System.Collections.Specialized;
using System.Globalization;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Compare;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;
using CorUI.Services;
using CorUI.Services.Alert;
using Vizor.ECharts;
using Schema;

namespace Zalralix.Components;

/// <summary>
/// Goniophotometric curve of a measurement: gloss against the angle around the 20° specular
/// direction, for the measurement, the reference set in the table and the other selected
/// measurements. The angle bands the instrument's indices are measured over are drawn behind
/// the curves, and the gloss, haze and Rspec the instrument reported are listed beside them.
/// </summary>
public class GonioSection : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared by reference in OnParametersSetAsync, so a new instance reloads even with the same
    /// identifier, while passing the same instance again does not.
    /// </summary>
    [Parameter]
    public CompactMeasurement? Measurement { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject]
    private IDataTableService DataTable { get; set; } = null!;

    [Inject]
    private ISchemaService Schemas { get; set; } = null!;

    [Inject]
    private IFilePickerService FilePicker { get; set; } = null!;

    [Inject]
    private IAlertService AlertService { get; set; } = null!;

    /// <summary>
    /// Null while Rows is empty; otherwise the options passed to the EChart.
    /// </summary>
    private ChartOptions? Options { get; set; }

    private List<Row> Rows { get; set; } = new();

    /// <summary>
    /// Caps the curves in total, counting the standard and the measurement itself; it is checked
    /// before each selected measurement is read.
    /// </summary>
    private const int MaxCurves = 20;
    private const string BandBorder = "#8a8a8a";
    internal const string GlossColour = "#5b8def";
    internal const string HazeColour = "#e39b5b";
    internal const string CompensationColour = "#9aa0a6";
    /// <summary>
    /// Added as an attribute to every element rendered, so that scoped style rules selecting on it
    /// apply here.
    /// </summary>
    private const string CssScope = "b-7k8cgr7kas";
    private GonioRanges? _ranges;
    private string? _standardId;
    /// <summary>
    /// Null when no standard was found, or when the standard had no curve and so got no row; row
    /// Ids are never null, so a null _standardId matches nothing.
    /// </summary>
    private Row? Reference => Rows.FirstOrDefault(row => row.Id == _standardId);
    /// <summary>
    /// Used as the chart's key, so each Rebuild discards the old EChart and creates a new one with
    /// the new options instead of updating it in place.
    /// </summary>
    private int _chartVersion;
    /// <summary>
    /// The Measurement instance the last parameter-driven load was started for.
    /// </summary>
    private CompactMeasurement? _read;
    /// <summary>
    /// Incremented by every Load; a load compares its own number with it after each await to find
    /// out whether a newer load has superseded it.
    /// </summary>
    private int _loads;

    protected override void OnInitialized()
    {
        // Both handlers end in the same debounced load; Dispose removes them again.
        DataTable.SelectedMeasurements.CollectionChanged += OnSelectionChanged;
        DataTable.OnReferencesChanged += OnReferencesChanged;
    }

    public void Dispose()
    {
        DataTable.SelectedMeasurements.CollectionChanged -= OnSelectionChanged;
        DataTable.OnReferencesChanged -= OnReferencesChanged;
    }

    private void OnReferencesChanged()
    {
        // A reference change is handled as a reset of the selection, so it goes through the same
        // 150 ms settling and the same load.
        OnSelectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    protected override async Task OnParametersSetAsync()
    {
        // Re-renders of the parent that pass the same instance do not reload.
        if (ReferenceEquals(_read, Measurement))
            return;

        _read = Measurement;
        await Load();
    }

    private int _selectionBurst;

    private void OnSelectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // A change of selection often arrives as a burst of events. The burst is let settle
        // for a moment, and one load answers all of it.
        InvokeAsync(async () =>
        {
            // Each event takes a number, and after the delay only the event still holding the
            // latest number loads. Events 1, 2 and 3 arriving within 100 ms all wait, 1 and 2 find
            // the counter at 3 and return, and only 3 loads. InvokeAsync keeps the increments on
            // the renderer's context.
            var burst = ++_selectionBurst;
            await Task.Delay(TimeSpan.FromMilliseconds(150));
            if (burst != _selectionBurst)
                return;

            await Load();
            // Needed because this load comes from an event, not from the parameter lifecycle that
            // re-renders by itself.
            StateHasChanged();
        });
    }

    private async Task Load()
    {
        var load = ++_loads;

        // The reference first, then the measurement itself, then the other selected ones,
        // up to MaxCurves. A load started later stops this one.
        var measurements = new List<CompactMeasurement>();
        // The standard goes in first, so its curve and row come first.
        RowStandard? standard = await RowStandard.Of(DataTable, Measurement);
        if (standard is not null && GonioData.Has(standard.Measurement))
            measurements.Add(standard.Measurement);
        // The measurement is added unless it is the standard itself.
        if (Measurement is not null &&
            GonioData.Has(Measurement) &&
            measurements.All(measurement => measurement.Identifier != Measurement.Identifier))
            measurements.Add(Measurement);

        // A snapshot, since the selection can change during the awaits inside the loop.
        foreach (string id in DataTable.SelectedMeasurements.ToList())
        {
            if (measurements.Count >= MaxCurves || load != _loads)
                break;

            // Skips the measurement itself and anything already gathered, so each identifier gives
            // at most one curve.
            if (id == Measurement?.Identifier || measurements.Any(measurement => measurement.Identifier == id))
                continue;

            CompactMeasurement? other = await DataTable.GetMeasurement(id);
            if (other is not null && GonioData.Has(other))
                measurements.Add(other);
        }

        // A newer load started while these were being read; its result is the one to show.
        if (load != _loads)
            return;

        // Colours come from the selection order; "#6699cc" is used when the lookup returns null.
        Func<string, string?> selection = SeriesColours.ForSelection(Measurement?.Identifier, DataTable.SelectedMeasurements.ToList());
        string? standardId = standard?.Measurement.Identifier;
        Rows = measurements.Select(measurement =>
        {
            string id = measurement.Identifier ?? string.Empty;
            string label = measurement.Identifier == standardId
                ? L["Standard: {0}", standard!.Name]
                : CompareMeasurementLabels.Describe(measurement);

            // The standard is always drawn in the compensation grey, whatever its place in the
            // selection.
            string colour = measurement.Identifier == standardId
                ? CompensationColour
                : selection(measurement.Identifier) ?? "#6699cc";

            // Gloss, haze and Rspec are the reported values read by key, not values taken from the
            // curve.
            return new Row(
                id,
                label,
                colour,
                GonioData.Read(measurement),
                GonioData.Reported(measurement, "gloss.20"),
                GonioData.Reported(measurement, "haze"),
                GonioData.Reported(measurement, "rspec"));
        }).ToList();
        // Set together with Rows, so Reference and the reference row class agree with the rows
        // just built.
        _standardId = standardId;

        // Read again on every load, since the table's metrics or bundle may have changed.
        _ranges = await TableRanges();

        Rebuild();
    }

    private void Rebuild()
    {
        // Empty Rows leave Options null; the render then shows the empty message instead of a
        // chart.
        Options = Rows.Count == 0 ? null : BuildOptions();
        _chartVersion++;
    }

    private XAxis AngleAxis()
    {
        // The range covers every curve point and every band limit, rounded out to whole
        // multiples of two degrees.
        List<double> angles = Rows.SelectMany(row => row.Curve).Select(point => point.X)
            .Concat(_ranges?.All.SelectMany(range => new[] { range.Low, range.High }) ?? Array.Empty<double>())
            .ToList();
        // Called only when Rows is not empty. Points from -3.3° to 4.7° give min Floor(-1.65)*2 =
        // -4 and max Ceiling(2.35)*2 = 6; SplitNumber Round(10/2) = 5 then asks for a grid line
        // every 2°.
        double min = Math.Floor(angles.Min() / 2) * 2;
        double max = Math.Ceiling(angles.Max() / 2) * 2;
        return new XAxis
        {
            Type = AxisType.Value,
            Min = min,
            Max = max,
            SplitNumber = (int)Math.Round((max - min) / 2),
            Name = L["Angle [°]"],
            NameLocation = NameLocation.Middle,
            NameGap = 28,
            NameTextStyle = new NameTextStyle
            {
                FontWeight = FontWeight.Bold,
                Color = "#808080",
            },
            AxisLabel = new AxisLabel { Color = "#808080", ShowMinLabel = false, ShowMaxLabel = false },
            SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
        };
    }

    private YAxis GlossAxis() => new()
    {
        Type = AxisType.Value,
        Name = L["Gloss [GU]"],
        NameLocation = NameLocation.Middle,
        NameGap = 44,
        Min = 0,
        NameTextStyle = new NameTextStyle
        {
            FontWeight = FontWeight.Bold,
            Color = "#808080",
        },
        AxisLabel = new AxisLabel { Color = "#808080" },
        SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
    };

    private ChartOptions BuildOptions() => new()
    {
        Tooltip = new Tooltip
        {
            Trigger = TooltipTrigger.Axis,
            AxisPointer = new AxisPointer { Type = AxisPointerType.Cross },
        },
        Legend = new Legend
        {
            Show = true,
            Top = "0",
            Type = LegendType.Scroll,
            Data = Rows.Select(row => row.Label!).ToList(),
            TextStyle = new TextStyle { Color = "#808080" },
        },
        Grid = new Grid
        {
            Left = "48",
            Right = "24",
            Bottom = "40",
            Top = "40",
            ContainLabel = true,
        },
        DataZoom = new List<IDataZoom>
        {
            new InsideDataZoom
            {
                // Zoom applies to the angle axis only; with FilterMode None the points outside the
                // window are kept rather than filtered out.
                Start = 0,
                End = 100,
                FilterMode = DataZoomFilterMode.None,
                XAxisIndex = 0,
            },
        },
        XAxis = AngleAxis(),
        YAxis = GlossAxis(),
        Series = _ranges is null
            ? Rows.Select(row => Curve(row, row.Id == _standardId)).Cast<ISeries>().ToList()
            : Rows.Select(row => Curve(row, row.Id == _standardId)).Cast<ISeries>().Append(Bands(_ranges)).ToList(),
    };

    /// <summary>
    /// One measurement's goniogram. The reference is drawn dashed, a little wider, and in
    /// front of the other curves.
    /// </summary>
    private static LineSeries Curve(Row row, bool isReference) => new()
    {
        Name = row.Label,
        Data = Points(row.Curve),
        ShowSymbol = false,
        Z = isReference ? 3 : 2,
        LineStyle = new LineStyle
        {
            Width = isReference ? 2.5 : 2,
            Color = row.Colour,
            Type = isReference ? LineTypeStyle.Dashed : LineTypeStyle.Solid,
        },
        ItemStyle = new ItemStyle { Color = row.Colour },
        Emphasis = new Emphasis { Focus = "series" },
    };

    /// <summary>
    /// Not among the legend data, so this series stays out of the legend.
    /// </summary>
    private const string BandsSeries = "\u200Bangle-ranges";

    /// <summary>
    /// The gloss, haze and compensation angle bands, drawn behind the curves as mark areas
    /// on an otherwise empty series.
    /// </summary>
    private static LineSeries Bands(GonioRanges ranges) => new()
    {
        Name = BandsSeries,
        Data = new List<object>(),
        ShowSymbol = false,
        Z = 1,
        MarkArea = new MarkArea
        {
            Silent = true,
            Data = ranges.Gloss.Select(range => Band(range, $"{GlossColour}1f"))
                .Concat(ranges.Haze.Select(range => Band(range, $"{HazeColour}1f")))
                .Concat(ranges.Compensation.Select(range => Band(range, $"{CompensationColour}1f")))
                .ToList(),
        },
    };

    /// <summary>
    /// A mark area item is a pair of corners: the first carries the low angle and the style, the
    /// second the high angle. With no y values given, the band spans the full height. The
    /// lower-case property names are the ECharts option names. The fill passed in is the six-digit
    /// colour with "1f" appended as alpha, about 12% opacity.
    /// </summary>
    private static object?[] Band((double Low, double High) range, string fill) => new object?[]
    {
        new
        {
            xAxis = range.Low,
            itemStyle = new { color = fill, borderColor = BandBorder, borderWidth = 1, borderType = "dashed" },
            label = new { show = false },
        },
        new { xAxis = range.High },
    };

    /// <summary>
    /// A key line appears only for exactly one gloss band, and exactly two haze or two compensation
    /// bands; other counts are still drawn as bands but get no line in the key.
    /// </summary>
    private string? GlossKey => _ranges?.Gloss is [var gloss]
        ? L["Gloss {0}–{1}°", Angle(gloss.Low), Angle(gloss.High)]
        : null;

    private string? HazeKey => _ranges?.Haze is [var left, var right]
        ? L["Haze {0}–{1}° and {2}–{3}°", Angle(left.Low), Angle(left.High), Angle(right.Low), Angle(right.High)]
        : null;

    private string? CompensationKey => _ranges?.Compensation is [var left, var right]
        ? L["Compensation {0}–{1}° and {2}–{3}°", Angle(left.Low), Angle(left.High), Angle(right.Low), Angle(right.High)]
        : null;

    /// <summary>
    /// The angle bands from the table's GONIO metric, or, where that gives none, from the
    /// device schema of the table's bundle.
    /// </summary>
    private async Task<GonioRanges?> TableRanges()
    {
        // The GONIO metric's visual representation is what GonioData.Ranges parses; a null metric
        // passes null.
        GonioRanges? ranges = GonioData.Ranges(DataTable.GetMetrics().FirstOrDefault(metric => metric.MetricId == "GONIO")?.VisualRepresentation);
        if (ranges is not null)
            return ranges;

        string? schemaId = DataTable.Bundle?.SchemaId;
        // The schema is only fetched for a non-empty id; with no schema, or no GONIO metric in it,
        // no bands are drawn.
        DeviceSchema? schema = schemaId is { Length: > 0 } ? await Schemas.GetSchema(schemaId) : null;
        return schema is null ? null : GonioData.Ranges(schema.Metrics.FirstOrDefault(metric => metric.MetricId == "GONIO")?.VisualRepresentation);
    }

    /// <summary>
    /// Writes the plotted curves as CSV, one column per curve, and saves the file.
    /// </summary>
    private async Task Export()
    {
        // Nothing to write without rows; the button is not rendered then in any case.
        if (Rows.Count == 0)
            return;

        // The bounds are the widest double allows; the angle column header uses the same localised
        // text as the chart axis.
        string csv = CompareSpectra.Csv(
            Rows.Select(row => (row.Label, (IReadOnlyList<GraphCoord>)row.Curve)).ToList(),
            double.MinValue, double.MaxValue,
            CultureInfo.CurrentCulture,
            L["Angle [°]"]);

        await CurveCsvExport.Save(FilePicker, AlertService, L, L["Export curves"], "gonio-curves.csv", csv);
    }

    /// <summary>
    /// Finite values are rounded to three decimals, and others become "-", which ECharts treats as
    /// a missing value, leaving a gap in the line: (5, 12.34567) gives [5, 12.346], and (6, NaN)
    /// gives [6, "-"].
    /// </summary>
    private static List<object> Points(IEnumerable<GraphCoord> curve) =>
        curve.Select(point => double.IsFinite(point.Y) ? (object)new object[] { point.X, Math.Round(point.Y, 3) } : new object[] { point.X, (string?)"-" }).ToList();

    /// <summary>
    /// One decimal in the current culture, so 1.8 shows as "1.8" or "1,8" depending on the culture.
    /// </summary>
    private static string Angle(double value) => value.ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>
    /// One curve with its table values; Id is the measurement identifier, or empty when that is
    /// null.
    /// </summary>
    private sealed record Row(
        string Id,
        string? Label,
        string Colour,
        IReadOnlyList<GraphCoord> Curve,
        double? Gloss,
        double? Haze,
        double? Rspec);

    /// <summary>
    /// Missing values show as an en dash.
    /// </summary>
    private static string Format(double? value) => value is double number
        ? NumericConversion.Fixed(number, 1, CultureInfo.CurrentCulture)
        : "–";

    /// <summary>
    /// Sequence numbers are fixed per source position, so the rows in the loop reuse the same
    /// numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "gonio-curve");
        builder.AddAttribute(2, CssScope);
        // With rows, it renders the export button, chart, band key, value table and notes; without
        // rows, only the empty message.
        if (Rows.Count > 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "gonio-options");
            builder.AddAttribute(5, CssScope);
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "small export-curves");
            // Export runs through an event callback bound to this component, so the component
            // re-renders after it.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
            builder.AddAttribute(9, "title", (string)L["The plotted curves as CSV, one column per curve"]);
            builder.AddAttribute(10, CssScope);
            builder.OpenComponent<LucideIcon>(11);
            builder.AddComponentParameter(12, "Name", "file-down");
            builder.AddComponentParameter(13, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(14, " ");
            builder.AddContent(15, (string)L["Export curves"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "gonio-body");
            builder.AddAttribute(18, CssScope);
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "gonio-charts");
            builder.AddAttribute(21, CssScope);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "chart-card main-card");
            builder.AddAttribute(24, CssScope);
            builder.OpenComponent<ChartHost>(25);
            builder.AddComponentParameter(26, "Class", "gonio-chart");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<EChart>(28);
                chart.AddComponentParameter(29, "Options", Options);
                chart.AddComponentParameter(30, "Width", "100%");
                chart.AddComponentParameter(31, "Height", "100%");
                // Keyed by _chartVersion, so a Rebuild replaces the chart component.
                chart.SetKey(_chartVersion);
                chart.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "gonio-side");
            builder.AddAttribute(34, CssScope);
            builder.OpenElement(35, "ul");
            builder.AddAttribute(36, "class", "band-key");
            builder.AddAttribute(37, CssScope);
            // Each key line is rendered only when its property matched the expected band count.
            if (GlossKey is string glossKey)
            {
                builder.OpenElement(38, "li");
                builder.AddAttribute(39, CssScope);
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "band-swatch");
                builder.AddAttribute(42, "style", $"--band: {GlossColour}");
                builder.AddAttribute(43, CssScope);
                builder.CloseElement();
                builder.AddContent(44, glossKey);
                builder.CloseElement();
            }
            if (HazeKey is string hazeKey)
            {
                builder.OpenElement(45, "li");
                builder.AddAttribute(46, CssScope);
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "band-swatch");
                builder.AddAttribute(49, "style", $"--band: {HazeColour}");
                builder.AddAttribute(50, CssScope);
                builder.CloseElement();
                builder.AddContent(51, hazeKey);
                builder.CloseElement();
            }
            if (CompensationKey is string compensationKey)
            {
                builder.OpenElement(52, "li");
                builder.AddAttribute(53, CssScope);
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "band-swatch");
                builder.AddAttribute(56, "style", $"--band: {CompensationColour}");
                builder.AddAttribute(57, CssScope);
                builder.CloseElement();
                builder.AddContent(58, compensationKey);
                builder.CloseElement();
            }
            // Present only when the standard has a row among the plotted curves.
            if (Reference is not null)
            {
                builder.OpenElement(59, "li");
                builder.AddAttribute(60, CssScope);
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "reference-swatch");
                builder.AddAttribute(63, CssScope);
                builder.CloseElement();
                builder.AddContent(64, (string)L["The reference set in the table"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(65, "table");
            builder.AddAttribute(66, "class", "gonio-table");
            builder.AddAttribute(67, CssScope);
            builder.OpenElement(68, "thead");
            builder.AddAttribute(69, CssScope);
            builder.OpenElement(70, "tr");
            builder.AddAttribute(71, CssScope);
            builder.OpenElement(72, "th");
            builder.AddAttribute(73, CssScope);
            builder.CloseElement();
            builder.OpenElement(74, "th");
            builder.AddAttribute(75, CssScope);
            builder.AddContent(76, (string)L["Measurement"]);
            builder.CloseElement();
            builder.OpenElement(77, "th");
            builder.AddAttribute(78, CssScope);
            builder.AddContent(79, "Gloss 20°");
            builder.CloseElement();
            builder.OpenElement(80, "th");
            builder.AddAttribute(81, CssScope);
            builder.AddContent(82, "Haze");
            builder.CloseElement();
            builder.OpenElement(83, "th");
            builder.AddAttribute(84, CssScope);
            builder.AddContent(85, "Rspec");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(86, "tbody");
            builder.AddAttribute(87, CssScope);
            foreach (Row row in Rows)
            {
                builder.OpenElement(88, "tr");
                // A null class leaves the attribute off, so only the standard's row carries
                // "reference".
                builder.AddAttribute(89, "class", row.Id == _standardId ? "reference" : null);
                builder.AddAttribute(90, CssScope);
                builder.OpenElement(91, "td");
                builder.AddAttribute(92, CssScope);
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "series-swatch");
                builder.AddAttribute(95, "style", "background: " + row.Colour);
                builder.AddAttribute(96, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(97, "td");
                builder.AddAttribute(98, "class", "name");
                builder.AddAttribute(99, CssScope);
                builder.AddContent(100, row.Label);
                builder.CloseElement();
                builder.OpenElement(101, "td");
                builder.AddAttribute(102, CssScope);
                builder.AddContent(103, Format(row.Gloss));
                builder.CloseElement();
                builder.OpenElement(104, "td");
                builder.AddAttribute(105, CssScope);
                builder.AddContent(106, Format(row.Haze));
                builder.CloseElement();
                builder.OpenElement(107, "td");
                builder.AddAttribute(108, CssScope);
                builder.AddContent(109, Format(row.Rspec));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The hint is shown only when there is something to compare against and no reference
            // row.
            if (Rows.Count > 1 && Reference is null)
            {
                builder.OpenElement(110, "p");
                builder.AddAttribute(111, "class", "gonio-note");
                builder.AddAttribute(112, CssScope);
                builder.AddContent(113, (string)L["To compare with a reference, right-click its row in the table and choose Use as reference."]);
                builder.CloseElement();
            }
            builder.OpenElement(114, "p");
            builder.AddAttribute(115, "class", "gonio-note");
            builder.AddAttribute(116, CssScope);
            builder.AddContent(117, (string)L["Gloss over angle around the 20° specular direction. Gloss 20°, Haze and Rspec are the values the instrument reported."]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Shown only when none of the gathered measurements had a curve, including the case
            // where no measurement is set and nothing usable is selected.
            builder.OpenElement(118, "span");
            builder.AddAttribute(119, "class", "gonio-empty");
            builder.AddAttribute(120, CssScope);
            builder.AddContent(121, (string)L["This measurement carries no goniophotometric curve."]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
