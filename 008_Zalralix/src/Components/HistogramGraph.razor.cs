/*
 * Builds an overlapping bar chart from a list of coordinate arrays, one bar series per array. Each
 * time parameters are set, all distinct X values across every array become shared sorted
 * categories. Each series is aligned to those categories, with 0 where it has no point. An empty
 * list clears the options, so nothing is rendered.
 */
using Microsoft.AspNetCore.Components;
using Zalralix.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Vizor.ECharts;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalralix.Components;

public class HistogramGraph : ComponentBase
{
    /// <summary>
    /// Series order follows list order; the array at index 6 is labelled "Spot LED" and the others
    /// "LED n".
    /// </summary>
    [Parameter]
    public List<GraphCoord[]> GraphCoordinates { get; set; }

    private ChartOptions? Options { get; set; }

    /// <summary>
    /// Renders nothing while Options is null; otherwise the chart fills its ChartHost at 100% width
    /// and height.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Options != null)
        {
            builder.OpenComponent<ChartHost>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(chartBuilder =>
            {
                chartBuilder.OpenComponent<EChart>(2);
                chartBuilder.AddComponentParameter(3, "Options", Options);
                chartBuilder.AddComponentParameter(4, "Width", "100%");
                chartBuilder.AddComponentParameter(5, "Height", "100%");
                chartBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Options are rebuilt from scratch on every parameter set, so the chart always reflects the
    /// current list.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        SetBarChart();
        return Task.CompletedTask;
    }

    private void SetBarChart()
    {
        if (GraphCoordinates.Count == 0)
        {
            Options = null;
            return;
        }

        // Shared category axis: arrays with X values {1, 2} and {2, 3} give keys [1, 2, 3].
        double[] keys = GraphCoordinates
            .SelectMany(a => a)
            .Select(p => p.X)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        // Invariant "G" formatting keeps labels independent of locale, e.g. 0.5 becomes "0.5"
        // rather than "0,5".
        List<string> categories = keys
            .Select(x => x.ToString("G", CultureInfo.InvariantCulture))
            .ToList();

        // Colors cycle through `j % colors.Length`, so an eighth series reuses the first color.
        string[] colors =
        {
            "#ff00ff", "#99cc66", "#cc9966", "#cc66cc", "#66cc99", "#A16C47", "#6699cc"
        };

        List<ISeries> series = new List<ISeries>();

        for (int j = 0; j < GraphCoordinates.Count; j++)
        {
            // For example, j = 0 gives "LED 1" and j = 7 gives "LED 8", while j = 6 is always
            // "Spot LED".
            string name = j == 6 ? "Spot LED" : $"LED {j + 1}";

            // When one array repeats an X value, the last Y for that X wins.
            var map = GraphCoordinates[j]
                .GroupBy(p => p.X)
                .ToDictionary(g => g.Key, g => g.Last().Y);

            // Values are placed in key order, with 0.0 for missing X values; in the example above,
            // the second array yields [0, y2, y3].
            var dataPoints = keys
                .Select(x => (object)(map.TryGetValue(x, out double y) ? y : 0.0))
                .ToList();

            // A bar gap of -100% draws every series at the same spot in each category, and a 0%
            // category gap makes neighbouring categories touch. With opacity 0.5, the overlapping
            // bars stay visible through each other.
            series.Add(new BarSeries
            {
                Name = name,
                Data = dataPoints,
                BarCategoryGap = "0%",
                BarGap = "-100%",
                ItemStyle = new ItemStyle
                {
                    Color = colors[j % colors.Length],
                    Opacity = 0.5
                },
                Label = new Label { Show = false },
                Emphasis = new Emphasis { Focus = "series" }
            });
        }

        Options = new ChartOptions
        {
            Tooltip = new Tooltip
            {
                Trigger = TooltipTrigger.Axis,
                AxisPointer = new AxisPointer { Type = AxisPointerType.Shadow }
            },
            Legend = new Legend
            {
                Show = true,
                Orient = Orient.Vertical,
                Right = "0",
                Top = "middle",
                ItemGap = 16
            },

            // Zoom/pan enabled via inside data zoom handlers.
            DataZoom = new List<IDataZoom>
            {
                new InsideDataZoom
                {
                    // Two inside zooms, one on the x axis and one on the y axis, both start fully
                    // zoomed out at 0 to 100 percent.
                    Start = 0,
                    End = 100,
                    FilterMode = DataZoomFilterMode.WeakFilter,
                    XAxisIndex = 0
                },
                new InsideDataZoom
                {
                    Start = 0,
                    End = 100,
                    FilterMode = DataZoomFilterMode.WeakFilter,
                    YAxisIndex = 0
                }
            },

            Grid = new Grid
            {
                Left = "0",
                Right = "90",
                Bottom = "50",
                Top = "10",
                ContainLabel = true
            },

            XAxis = new XAxis
            {
                Type = AxisType.Category,
                Data = categories,
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
            },

            YAxis = new YAxis
            {
                Type = AxisType.Value,
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
            },

            Series = series
        };
    }
}
