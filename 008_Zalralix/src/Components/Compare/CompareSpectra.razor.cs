/*
 * Turns a list of measurements into a reflectance chart with an optional ±1 σ band per curve, plus
 * a Lab/ΔE table, and also offers a static CSV export of curve sets. OnParametersSet reads each
 * measurement's spectrum, deviation and Lab values into Row records once per list instance.
 * BuildOptions then turns those rows into chart options, and BuildRenderTree draws the toggle, the
 * chart and the table from the rows. The rows, the ShowSpread flag and _chartVersion are shared
 * state. Any change to the options must bump _chartVersion so the keyed chart is recreated.
 */
using System.Globalization;
using System.Linq;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;

namespace Zalralix.Components.Compare;

/// <summary>
///     The Compare view's chart: every measurement the user ticked, drawn as
///     one reflectance curve on a shared wavelength axis, with a table of each
///     one's Lab values and its CIE ΔE*ab from the reference — the first curve
///     you picked.
/// </summary>
/// <remarks>
///     Built once from <see cref="Measurements" /> and kept until that
///     parameter is handed a different list, so a fresh <c>OnParametersSet</c>
///     on an unchanged list keeps the spread toggle as the user set it.
///     Measurements without a spectrum are dropped here.
/// </remarks>
public class CompareSpectra : ComponentBase
{
    /// <summary>
    /// Curves as CSV on one common grid: the X values of all curves within [minX, maxX], one
    /// column per curve, empty where a curve has no point at that X.
    /// </summary>
    public static string Csv(IReadOnlyList<(string Label, IReadOnlyList<GraphCoord> Curve)> curves, double minX, double maxX,
        CultureInfo culture, string xHeader)
    {
        var separator = culture.TextInfo.ListSeparator;
        // Each curve becomes an X→Y lookup that skips non-finite Y values and keeps the first Y
        // when an X repeats.
        var lookups = curves.Select(curve => curve.Curve.Where(point => double.IsFinite(point.Y))
            .GroupBy(point => point.X).ToDictionary(group => group.Key, group => group.First().Y)).ToList();
        // The grid is the union of every curve's X values inside the range, deduplicated and
        // sorted ascending. For example, one curve at 400 and 410 and another at 405 and 410 give
        // the rows 400, 405 and 410, and the first curve's cell at 405 stays empty.
        var grid = lookups.SelectMany(lookup => lookup.Keys).Where(x => x >= minX && x <= maxX).Distinct().Order();
        var text = new System.Text.StringBuilder();
        // The header row puts xHeader first and then one label per curve, in the same order as the
        // data columns.
        text.AppendLine(string.Join(separator, curves.Select(curve => curve.Label).Prepend(xHeader)));
        foreach (var x in grid)
            text.AppendLine(string.Join(separator, lookups.Select(lookup => lookup.TryGetValue(x, out var y) ? y.ToString(culture) : "")
                .Prepend(x.ToString(culture))));
        return text.ToString();
    }

    /// <summary>
    /// Rows take colours by their position after filtering, modulo the array length, so the
    /// eleventh curve reuses the first colour.
    /// </summary>
    private static readonly string[] SeriesColors =
    [
        "#6699cc", "#cc66cc", "#66cc99", "#cc9966", "#99cc66", "#ff00ff", "#A16C47", "#7ec8e3", "#e3a17e", "#8f7ee3"
    ];

    /// <summary>
    /// Used as the EChart's render key, so each increment makes the framework discard the old chart
    /// and build a new one with the current Options.
    /// </summary>
    private int _chartVersion;
    /// <summary>
    /// The list instance the rows were last built from. It is compared by reference, so items
    /// changed inside the same list do not trigger a rebuild.
    /// </summary>
    private List<CompactMeasurement>? _built;

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;
    [Parameter]
    public List<CompactMeasurement> Measurements { get; set; } = [];
    private List<Row> Rows { get; set; } = [];
    private bool ShowSpread { get; set; }
    /// <summary>
    /// The spread checkbox is rendered only when at least one row has deviation data.
    /// </summary>
    private bool HasSpread => Rows.Any(row => row.Deviation != null);
    private ChartOptions? Options { get; set; }

    protected override void OnParametersSet()
    {
        // A new list instance rebuilds everything and resets ShowSpread. The same instance returns
        // early and leaves the user's toggle state alone.
        if (ReferenceEquals(_built, Measurements))
            return;
        _built = Measurements;

        // Entries whose spectrum is null or has fewer than two points are removed before indexing,
        // so colours and the reference row follow only the plotted curves.
        Rows = Measurements
            .Select(measurement => (Measurement: measurement, Spectrum: SpectrumData.Read(measurement)))
            .Where(entry => entry.Spectrum is { Count: > 1 })
            .Select((entry, index) => new Row(
                CompareMeasurementLabels.Describe(entry.Measurement),
                SeriesColors[index % SeriesColors.Length],
                entry.Spectrum!,
                SpectrumData.Deviation(entry.Measurement, entry.Spectrum!.Count),
                Lab(entry.Measurement)))
            .ToList();
        // The spread bands are on by default only for up to four curves.
        ShowSpread = Rows.Count <= 4;
        // With no rows the options stay null and the placeholder is shown. This also matters
        // because BuildOptions takes Min and Max over Rows, which would throw on an empty
        // sequence.
        Options = Rows.Count == 0 ? null : BuildOptions();
        _chartVersion++;
    }

    /// <summary>
    /// The series depend on ShowSpread, so the options are rebuilt and the version is bumped to
    /// force a fresh chart.
    /// </summary>
    private void ToggleSpread()
    {
        ShowSpread = !ShowSpread;
        Options = BuildOptions();
        _chartVersion++;
    }

    /// <summary>
    /// The X axis spans from the smallest to the largest wavelength across all rows. Each row
    /// expands through BandSeries into possibly several series, named with a per-index spread id.
    /// The deviation is passed only while the spread is shown.
    /// </summary>
    private ChartOptions BuildOptions() => new()
    {
        Tooltip = new Tooltip
        {
            Trigger = TooltipTrigger.Axis,
            AxisPointer = new AxisPointer { Type = AxisPointerType.Cross }
        },
        Legend = new Legend
        {
            Show = true,
            Top = "0",
            Type = LegendType.Plain,
            Data = Rows.Select(row => row.Label).ToList(),
            TextStyle = new TextStyle { Color = "#808080" }
        },
        Grid = new Grid
        {
            Left = "16",
            Right = "24",
            Bottom = "40",
            Top = "40",
            ContainLabel = true
        },
        DataZoom =
        [
            new InsideDataZoom
            {
                // Two inside zooms, one bound to the X axis and one to the Y axis, both start at
                // the full range.
                Start = 0,
                End = 100,
                FilterMode = DataZoomFilterMode.Empty,
                XAxisIndex = 0
            },
            new InsideDataZoom
            {
                Start = 0,
                End = 100,
                FilterMode = DataZoomFilterMode.Empty,
                YAxisIndex = 0
            }
        ],
        XAxis = SpectrumData.WavelengthAxis(L["Wavelength [nm]"].Value, Rows.Min(row => row.Spectrum.Min(point => point.X)),
            Rows.Max(row => row.Spectrum.Max(point => point.X))),
        YAxis = new YAxis
        {
            Type = AxisType.Value,
            Name = L["Reflectance [%]"].Value,
            NameLocation = NameLocation.Middle,
            NameGap = 40,
            Min = 0,
            NameTextStyle = new NameTextStyle { Color = "#808080" },
            AxisLabel = new AxisLabel { Color = "#808080" },
            SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
        },
        Series = Rows.SelectMany((row, index) =>
                SpectrumData.BandSeries(row.Label, row.Colour, row.Spectrum,
                    ShowSpread ? row.Deviation : null, $"spread{index}"))
            .ToList()
    };

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as the diffing expects, including
    /// inside the row loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "compare-spectra");
        if (Options != null)
        {
            if (HasSpread)
            {
                builder.OpenElement(2, "label");
                builder.AddAttribute(3, "class", "spread-toggle");
                builder.OpenElement(4, "input");
                builder.AddAttribute(5, "type", "checkbox");
                builder.AddAttribute(6, "checked", ShowSpread);
                // The handler ignores the event's value and simply flips the stored flag.
                builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSpread));
                builder.CloseElement();
                builder.OpenElement(8, "span");
                builder.AddContent(9, L["Show spread (±1 σ)"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenComponent<ChartHost>(10);
            builder.AddComponentParameter(11, "Class", "spectra-chart");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<EChart>(13);
                chart.AddComponentParameter(14, "Options", Options);
                chart.AddComponentParameter(15, "Width", "100%");
                chart.AddComponentParameter(16, "Height", "100%");
                // Keying on _chartVersion replaces the chart component whenever the options are
                // rebuilt.
                chart.SetKey(_chartVersion);
                chart.CloseComponent();
            }));
            builder.CloseComponent();

            // The table appears only if at least one row has a complete Lab triple.
            if (Rows.Any(row => row.Lab != null))
            {
                builder.OpenElement(17, "table");
                builder.AddAttribute(18, "class", "spectra-table");
                builder.OpenElement(19, "thead");
                builder.OpenElement(20, "tr");
                builder.AddMarkupContent(21, "<th></th>");
                builder.OpenElement(22, "th");
                builder.AddContent(23, L["Measurement"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(24, "<th>L*</th><th>a*</th><th>b*</th><th>ΔE*ab</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(25, "tbody");
                foreach (var row in Rows)
                {
                    builder.OpenElement(26, "tr");
                    builder.OpenElement(27, "td");
                    builder.OpenElement(28, "span");
                    builder.AddAttribute(29, "class", "series-swatch");
                    builder.AddAttribute(30, "style", "background: " + row.Colour);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(31, "td");
                    builder.AddAttribute(32, "class", "name");
                    builder.AddContent(33, row.Label);
                    builder.CloseElement();
                    builder.OpenElement(34, "td");
                    builder.AddContent(35, Format(row.Lab?.L));
                    builder.CloseElement();
                    builder.OpenElement(36, "td");
                    builder.AddContent(37, Format(row.Lab?.A));
                    builder.CloseElement();
                    builder.OpenElement(38, "td");
                    builder.AddContent(39, Format(row.Lab?.B));
                    builder.CloseElement();
                    builder.OpenElement(40, "td");
                    // The first row is labelled as the reference. Every other row shows ΔE against
                    // Rows[0], or a dash if either row lacks Lab.
                    builder.AddContent(41, row == Rows[0] ? L["Reference"].Value : Format(DeltaE(Rows[0], row)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "chart-placeholder");
            builder.OpenComponent<LucideIcon>(44);
            builder.AddComponentParameter(45, "Name", "chart-spline");
            builder.AddComponentParameter(46, "Size", 42);
            builder.CloseComponent();
            builder.OpenElement(47, "span");
            builder.AddContent(48, L["None of the selected measurements carries a spectrum."].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// Lab out of a measurement's Data collection.
    private static (double L, double A, double B)? Lab(CompactMeasurement measurement)
    {
        // All three metrics must be present and convertible, otherwise the whole Lab value is
        // null.
        double? L = Read(measurement, "LAB_L");
        double? A = Read(measurement, "LAB_A");
        double? B = Read(measurement, "LAB_B");
        return L is { } l && A is { } a && B is { } b ? (l, a, b) : null;

        // The first Data entry with the matching metric id is taken. Its value must be
        // IConvertible and is converted with the invariant culture, so string values are read with
        // a dot as the decimal mark.
        static double? Read(CompactMeasurement measurement, string id) =>
            measurement.Data.FirstOrDefault(data => data.MetricId == id)?.Value is IConvertible value
                ? value.ToDouble(CultureInfo.InvariantCulture)
                : null;
    }

    /// <summary>
    /// This is the Euclidean distance in Lab. For example, a reference (50, 10, 20) and a row (52,
    /// 7, 26) differ by 2, −3 and 6, which gives √49 = 7.00.
    /// </summary>
    private static double? DeltaE(Row reference, Row row) =>
        reference.Lab is { } from && row.Lab is { } to
            ? Math.Sqrt(Math.Pow(from.L - to.L, 2) + Math.Pow(from.A - to.A, 2) + Math.Pow(from.B - to.B, 2))
            : null;

    /// <summary>
    /// Values are shown with two decimals in the user's culture, and missing values as an en dash.
    /// </summary>
    private static string Format(double? value) =>
        value?.ToString("0.00", CultureInfo.CurrentCulture) ?? "–";

    /// <summary>
    /// Deviation and Lab are nullable because a measurement may carry a spectrum without them.
    /// </summary>
    private sealed record Row(string Label, string Colour, IReadOnlyList<GraphCoord> Spectrum,
        IReadOnlyList<double>? Deviation, (double L, double A, double B)? Lab);
}
