using System.Collections.Specialized;
using System.Globalization;
using CorUI.Services;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Compare;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;

namespace Zalralix.Components;

/// <summary>
///     The spectral response in wavelength, one curve per selected measurement, with the reference set in the table
///     leading the chart and the table. The x axis is logarithmic over 0.1–10 mm.
/// </summary>
public class DimensionSpectrumSection : ComponentBase, IDisposable
{
    [Parameter]
    public CompactMeasurement? Measurement { get; set; }

    [Inject]
    IDataTableService DataTable { get; set; } = null!;

    [Inject]
    IFilePickerService FilePicker { get; set; } = null!;

    [Inject]
    IAlertService AlertService { get; set; } = null!;

    List<Row> Rows { get; set; } = [];

    ChartOptions? Options { get; set; }

    /// <summary>The reference's row, if the reference is among the drawn curves.</summary>
    Row? Reference => Rows.FirstOrDefault(row => row.Id == _standardId);

    /// <summary>The identifier of the reference, if one is set.</summary>
    string? _standardId;

    /// <summary>Bumps when the chart is rebuilt, so its host remounts and redraws from scratch.</summary>
    int _chartVersion;

    /// <summary>
    ///     Counts loads. A reload can take longer than one that starts during it, so the slower pass would land later and
    ///     show what the viewer has left. A stale pass is dropped at its checkpoints.
    /// </summary>
    int _loads;

    CompactMeasurement? _read;

    /// <summary>Counts selection changes, so only the last of a quick burst reloads.</summary>
    int _selectionBurst;

    [Inject]
    IStringLocalizer<Global> L { get; set; } = null!;

    protected override void OnInitialized()
    {
        DataTable.SelectedMeasurements.CollectionChanged += OnSelectionChanged;
        DataTable.OnReferencesChanged += OnReferencesChanged;
    }

    public void Dispose()
    {
        DataTable.SelectedMeasurements.CollectionChanged -= OnSelectionChanged;
        DataTable.OnReferencesChanged -= OnReferencesChanged;
    }

    /// <summary>
    /// A reference change goes through the same settle-and-reload path as a selection change, since
    /// the reference leads the rows and sets their colours.
    /// </summary>
    void OnReferencesChanged() => OnSelectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

    protected override async Task OnParametersSetAsync()
    {
        // The same instance as last time means nothing changed for this section, so a re-render
        // from the parent does not reload; a new instance with the same identifier still reloads.
        if (ReferenceEquals(_read, Measurement))
        {
            return;
        }

        _read = Measurement;

        await Load();
    }

    void OnSelectionChanged(object? sender, NotifyCollectionChangedEventArgs args) => InvokeAsync(async () =>
        {
            // Taken before the delay, so a later change bumps the counter past it and this pass
            // returns after waiting instead of loading.
            int burst = ++_selectionBurst;

            // A check box is a landing rather than a decision – ticking the wrong one and unticking it again is the normal
            // path to the box you wanted – so the load is deferred until the selection settles.
            await Task.Delay(TimeSpan.FromMilliseconds(150));

            if (burst != _selectionBurst)
            {
                return;
            }

            await Load();

            // The handler runs outside the render cycle, so the new rows show only after an
            // explicit re-render.
            StateHasChanged();
        });

    async Task Load()
    {
        // Taken before the first await, so any load starting later makes this one stale at the
        // checks below.
        int load = ++_loads;
        List<CompactMeasurement> measurements = [];

        // The reference first, so it leads the chart and the table.
        RowStandard? standard = await RowStandard.Of(DataTable, Measurement);

        if (standard is not null && DimensionSpectrumData.Has(standard.Measurement))
        {
            measurements.Add(standard.Measurement);
        }

        if (Measurement is not null && DimensionSpectrumData.Has(Measurement) && measurements.All(measurement => measurement.Identifier != Measurement.Identifier))
        {
            measurements.Add(Measurement);
        }

        // The rest in the selection's order.
        foreach (string id in DataTable.SelectedMeasurements.ToList())
        {
            // The cap counts the reference and the current measurement too, so at most 20 curves
            // are drawn in all; checking staleness here stops reading the rest of a selection that
            // a newer load has replaced.
            if (measurements.Count >= MaxCurves || load != _loads)
            {
                break;
            }

            // The current measurement is skipped here because it was already placed second, or
            // left out for having no spectrum.
            if (id != Measurement?.Identifier && !measurements.Any(measurement => measurement.Identifier == id))
            {
                CompactMeasurement? read = await DataTable.GetMeasurement(id);

                // A measurement without a Dimension spectrum has nothing to draw.
                if (read is not null && DimensionSpectrumData.Has(read))
                {
                    measurements.Add(read);
                }
            }
        }

        // A newer load started while this one was reading the selection: let it answer instead.
        if (load != _loads)
        {
            return;
        }

        // Colours come from the measurement's place in the whole selection, not in the drawn rows,
        // so a curve keeps its colour when others without a spectrum are dropped around it.
        Func<string, string?> selection = SeriesColours.ForSelection(Measurement?.Identifier, DataTable.SelectedMeasurements.ToList());
        string? standardId = standard?.Measurement.Identifier;

        Rows = measurements
               .Select(measurement =>
               {
                   string id = measurement.Identifier!;

                   // The null-forgiving operator holds because standardId is only non-null when
                   // standard is.
                   string label = measurement.Identifier == standardId
                                      ? L["Standard: {0}", standard!.Name]
                                      : CompareMeasurementLabels.Describe(measurement);

                   // A dedicated grey for the reference.
                   string colour = measurement.Identifier == standardId ? "#9aa0a6" : selection(measurement.Identifier!) ?? "#6699cc";

                   return new Row(id, label, colour,
                       Spectrum: DimensionSpectrumData.Read(measurement),
                       Dimension: DimensionSpectrumData.ReportedDimension(measurement));
               })
               .ToList();

        // Set together with Rows so Reference and the row styling agree once the render runs; a
        // stale load returned before touching either.
        _standardId = standardId;

        Rebuild();
    }

    /// <summary>Rebuilds the chart's options and bumps its version, so the host remounts with them.</summary>
    void Rebuild()
    {
        // With no rows the options are cleared and the empty message shows instead of a chart.
        Options = Rows.Count is > 0 ? BuildOptions() : null;

        // The chart is keyed on this version, so every rebuild remounts the EChart rather than
        // merging new options into the old ones, which could leave series from a previous load
        // behind.
        _chartVersion++;
    }

    /// <summary>The x axis: wavelength on a log scale over 0.1–10 mm.</summary>
    XAxis WavelengthAxis() => new()
    {
        Type = AxisType.Log,
        LogBase = 10,
        Min = 0.1,
        Max = 10.0,
        Name = L["Wavelength [mm]"],
        NameLocation = NameLocation.Middle,
        NameGap = 28,
        NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
        AxisLabel = new AxisLabel { Color = "#808080" },
        SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
    };

    /// <summary>
    /// A null min leaves the lower bound to the chart; the amplitude axis passes 0 so curves stay
    /// anchored at zero.
    /// </summary>
    static YAxis ValueAxis(string name, double? min) => new()
    {
        Type = AxisType.Value,
        Name = name,
        NameLocation = NameLocation.Middle,
        NameGap = 44,
        Min = min is { } value ? value : null,
        NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bold, Color = "#808080" },
        AxisLabel = new AxisLabel { Color = "#808080" },
        SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
    };

    ChartOptions BuildOptions() => new()
    {
        Tooltip = new Tooltip { Trigger = TooltipTrigger.Axis, AxisPointer = new AxisPointer { Type = AxisPointerType.Cross } },

        Legend = new Legend
        {
            Show = true,
            Top = "0",
            // A scroll legend, so many curves stay in reach rather than wrapping over the chart.
            Type = LegendType.Scroll,
            Data = Rows.Select(row => row.Label).ToList(),
            TextStyle = new TextStyle { Color = "#808080" },
        },

        Grid = new Grid { Left = "48", Right = "24", Bottom = "40", Top = "40", ContainLabel = true },

        XAxis = WavelengthAxis(),

        YAxis = ValueAxis(L["Amplitude (relative)"], min: 0),

        Series = Rows.Select((row, index) => (ISeries)Curve(row, row.Id == _standardId, index == 0)).ToList(),
    };

    /// <summary>One measurement's CSF-corrected spectral response, its peak marked and labelled.</summary>
    /// <param name="carriesBands">
    ///     The shortwave and longwave bands are the same for every row, so they are drawn once, on the first curve.
    /// </param>
    LineSeries Curve(Row row, bool isReference, bool carriesBands)
    {
        // The reference sits above the other curves, wider and dashed, so it stays visible where
        // curves overlap.
        LineSeries series = new()
        {
            Name = row.Label,
            Data = Points(row.Spectrum),
            ShowSymbol = false,
            Z = isReference ? 3 : 2,
            LineStyle = new LineStyle { Width = isReference ? 2.5 : 2.0, Color = row.Colour, Type = isReference ? LineTypeStyle.Dashed : LineTypeStyle.Solid },
            ItemStyle = new ItemStyle { Color = row.Colour },

            // Hovering a curve dims the others so its peak and range can be read off.
            Emphasis = new Emphasis { Focus = "series" },
        };

        // The peak of the curve, marked and labelled with the Dimension the instrument reported.
        if (DimensionSpectrumData.Peak(row.Spectrum) is { } peak)
        {
            // Without a reported dimension the marker is still drawn at the peak, just labelled as
            // the peak.
            string? name = row.Dimension is { } dimension ? L["D {0} mm", Format(dimension)] : L["Peak"];

            series.MarkPoint = new MarkPoint
            {
                Symbol = "circle",
                SymbolSize = 8,
                Data =
                [
                    new MarkPointData
                    {
                        // The label sits on the side with more room on the log axis: to the left
                        // of peaks above 3 mm, to the right below.
                        Name = name,
                        Coord = new List<object> { peak.X, Math.Round(peak.Y, 4) },
                        ItemStyle = new ItemStyle { Color = row.Colour },
                        Label = new Label { Show = true, Formatter = name, Position = peak.X > 3 ? LabelPosition.Left : LabelPosition.Right, Color = row.Colour, FontSize = 11 },
                    },
                ],
            };
        }

        // The shortwave and longwave bands, shaded.
        if (carriesBands)
        {
            // Silent keeps the shaded bands from catching hover, so the tooltip and emphasis still
            // reach the curves beneath them.
            series.MarkArea = new MarkArea
            {
                Silent = true,
                Data = new List<object>
                {
                    Band(DimensionSpectrumData.ShortWave.Item1, DimensionSpectrumData.ShortWave.Item2, "#5b8def14"),
                    Band(DimensionSpectrumData.LongWave.Item1, Math.Min(DimensionSpectrumData.LongWave.Item2, 10.0), "#e39b5b14"),
                },
            };
        }

        return series;
    }

    /// <summary>
    /// ShortWaveColour and LongWaveColour are the band fills without their low alpha suffix, so the
    /// side key swatches match the shaded bands at full strength.
    /// </summary>
    const string BandBorder = "#8a8a8a";

    internal const string ShortWaveColour = "#5b8def";
    internal const string LongWaveColour = "#e39b5b";

    /// <summary>
    /// An ECharts mark area is a pair of corner points; the style goes on the first, and giving
    /// only xAxis stretches the band over the whole height.
    /// </summary>
    static object[] Band(double from, double to, string fill) =>
    [
        new { xAxis = from, itemStyle = new { color = fill, borderColor = BandBorder, borderWidth = 1, borderType = "dashed" }, emphasis = new { disabled = false } },
        new { xAxis = to },
    ];

    string ShortWaveKey => L["SW {0}–{1} mm", Format(DimensionSpectrumData.ShortWave.Item1), Format(DimensionSpectrumData.ShortWave.Item2)];

    string LongWaveKey => L["LW {0}–{1} mm", Format(DimensionSpectrumData.LongWave.Item1), Format(DimensionSpectrumData.LongWave.Item2)];

    /// <summary>
    /// A non-finite amplitude becomes "-", which ECharts takes as a missing value and leaves as a
    /// gap in the line rather than failing the series. For example (0.5, NaN) gives [0.5, "-"].
    /// </summary>
    static List<object> Points(IEnumerable<GraphCoord> curve) => curve.Select(point => double.IsFinite(point.Y) ? (object)new object[] { point.X, Math.Round(point.Y, 4) } : new object[] { point.X, "-" }).ToList();

    async Task Export()
    {
        // The button only renders when there are rows; this guards a click racing a reload that
        // emptied them.
        if (Rows.Count is 0)
        {
            return;
        }

        // The curves on one common grid, one column per measurement.
        string csv = CompareSpectra.Csv(
            Rows.Select(row => (row.Label, (IReadOnlyList<GraphCoord>)row.Spectrum)).ToList(),
            0.0, double.MaxValue,
            CultureInfo.CurrentCulture, L["Wavelength [mm]"]);

        await CurveCsvExport.Save(FilePicker, AlertService, L, L["Export spectra"],
            "dimension-spectra.csv", csv);
    }

    /// <summary>
    /// Absent values show as an en dash, in the table and in the band keys alike.
    /// </summary>
    static string Format(double? value) => value is { } d ? NumericConversion.Fixed(d, 2, CultureInfo.CurrentCulture) : "–";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dimension-spectrum");

        if (Rows.Count > 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "spectrum-options");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "small export-spectra");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
            builder.AddAttribute(7, "title", L["The plotted curves as CSV, one column per curve"].Value);
            builder.OpenComponent<LucideIcon>(8);
            builder.AddComponentParameter(9, "Name", "file-down");
            builder.AddComponentParameter(10, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(11, " ");
            builder.AddContent(12, L["Export spectra"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "spectrum-body");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "spectrum-charts");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "chart-card main-card");
            builder.OpenComponent<ChartHost>(19);
            builder.AddComponentParameter(20, "Class", "spectrum-chart");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<EChart>(22);
                chart.AddComponentParameter(23, "Options", Options);
                chart.AddComponentParameter(24, "Width", "100%");
                chart.AddComponentParameter(25, "Height", "100%");
                // The key makes the chart remount whenever Rebuild bumps the version; see Rebuild.
                chart.SetKey(_chartVersion);
                chart.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "spectrum-side");

            builder.OpenElement(28, "ul");
            builder.AddAttribute(29, "class", "band-key");
            builder.OpenElement(30, "li");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "band-swatch");
            builder.AddAttribute(33, "style", "--band: " + ShortWaveColour);
            builder.CloseElement();
            builder.AddContent(34, ShortWaveKey);
            builder.CloseElement();
            builder.OpenElement(35, "li");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "band-swatch");
            builder.AddAttribute(38, "style", "--band: " + LongWaveColour);
            builder.CloseElement();
            builder.AddContent(39, LongWaveKey);
            builder.CloseElement();

            if (Reference is not null)
            {
                builder.OpenElement(40, "li");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "reference-swatch");
                builder.CloseElement();
                builder.AddContent(43, L["The reference set in the table"].Value);
                builder.CloseElement();
            }

            builder.CloseElement();

            // The table only appears with at least two curves, since a single curve's dimension is
            // already on its marker.
            if (Rows.Count > 1)
            {
                builder.OpenElement(44, "table");
                builder.AddAttribute(45, "class", "spectrum-table");
                builder.OpenElement(46, "thead");
                builder.OpenElement(47, "tr");
                builder.OpenElement(48, "th");
                builder.CloseElement();
                builder.OpenElement(49, "th");
                builder.AddContent(50, L["Measurement"].Value);
                builder.CloseElement();
                builder.OpenElement(51, "th");
                builder.AddAttribute(52, "title", L["Dimension as the instrument reported it"].Value);
                builder.AddContent(53, "D [mm]");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(54, "tbody");

                foreach (Row row in Rows)
                {
                    builder.OpenElement(55, "tr");
                    builder.AddAttribute(56, "class", row.Id == _standardId ? "reference" : null);
                    builder.OpenElement(57, "td");
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "series-swatch");
                    builder.AddAttribute(60, "style", "background: " + row.Colour);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(61, "td");
                    builder.AddAttribute(62, "class", "name");
                    builder.AddContent(63, row.Label);
                    builder.CloseElement();
                    builder.OpenElement(64, "td");
                    builder.AddContent(65, Format(row.Dimension));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                if (Reference is null)
                {
                    builder.OpenElement(66, "p");
                    builder.AddAttribute(67, "class", "spectrum-note");
                    builder.AddContent(68, L["To compare with a reference, right-click its row in the table and choose Use as reference."].Value);
                    builder.CloseElement();
                }
            }

            builder.OpenElement(69, "p");
            builder.AddAttribute(70, "class", "spectrum-note");
            builder.AddContent(71, L["The CSF-corrected spectral response, relative amplitude. The marker on each curve is its peak, labelled with the Dimension the instrument reported."].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "spectrum-empty");
            builder.AddContent(74, L["This measurement carries no Dimension spectrum."].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One measurement's spectrum and the dimension the instrument reported for it.</summary>
    /// <param name="Id">CompactMeasurement.Identifier</param>
    /// <param name="Label">The measurement's description, or the reference variant.</param>
    /// <param name="Colour">Stable per measurement; the reference's is a dedicated grey.</param>
    /// <param name="Spectrum">The CSF-corrected spectral response.</param>
    /// <param name="Dimension">The reported dimension, absent when the measurement carries none.</param>
    sealed record Row(string Id, string Label, string Colour, IReadOnlyList<GraphCoord> Spectrum, double? Dimension);

    /// <summary>
    /// Bounds how many measurements one load reads and draws, so a large selection stays readable
    /// and quick to load.
    /// </summary>
    const int MaxCurves = 20;
}
