/*
 * Draws a radar chart in which every array in GraphCoordinates becomes one filled trace and every
 * distinct rounded X value becomes one spoke. Each time parameters arrive, the options are rebuilt
 * from scratch. If the list is empty, the options are set to null and nothing is rendered. The
 * render tree hosts one EChart inside a ChartHost, and that chart fills its host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zalralix.Services;
using Vizor.ECharts;

namespace Zalralix.Components;

public class HueSpiderGraph : ComponentBase {
    [Parameter, EditorRequired]
    public List<GraphCoord[]> GraphCoordinates { get; set; }
    /// <summary>
    /// Null until the first parameter set, and set back to null whenever GraphCoordinates is empty.
    /// BuildRenderTree checks it to decide whether anything is drawn.
    /// </summary>
    ChartOptions? Options { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (Options == null) return;

        builder.OpenComponent<ChartHost>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => {
            content.OpenComponent<EChart>(2);
            content.AddComponentParameter(3, "Options", Options);
            content.AddComponentParameter(4, "Width", "100%");
            content.AddComponentParameter(5, "Height", "100%");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override Task OnParametersSetAsync() {
        SetHueSpiderChart();
        return Task.CompletedTask;
    }
    private void SetHueSpiderChart() {
        // An empty list clears the chart. A list that holds only empty arrays still produces
        // options, with no spokes and zero-length value lists.
        if (GraphCoordinates.Count == 0) {
            Options = null;
            return;
        }


        //Compute indicators & max 
        var xs = GraphCoordinates
            .SelectMany(a => a)
            .Select(p => (int)Math.Round(p.X))
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        // Every spoke shares a single Max that is 10% above the highest Y across all traces, so a
        // peak of 200 gives 220. DefaultIfEmpty gives 0 when no points exist at all.
        var maxY = GraphCoordinates
            .SelectMany(a => a)
            .Select(p => p.Y)
            .DefaultIfEmpty(0)
            .Max() * 1.1;

        var indicators = xs
            .Select(x => new RadarIndicator {
                Name = $"{x}°",
                Max = maxY
            })
            .ToList();

        // Traces 
        string[] colors = [
            "#ff00ff", "#99cc66", "#cc9966", "#cc66cc", "#66cc99", "#A16C47", "#6699cc"
        ];

        var data = new List<RadarSeriesData>();

        for (int i = 0; i < GraphCoordinates.Count; i++) {
            var coords = GraphCoordinates[i];
            // Points are keyed by rounded X, and the last point wins when two round to the same
            // key. Points at X 44.6 and 45.4 both map to 45, so the second Y is kept.
            var map = coords
                .GroupBy(p => (int)Math.Round(p.X))
                .ToDictionary(g => g.Key, g => g.Last().Y);

            // The values follow the shared xs order, so each value lines up with its indicator. A
            // trace with no point at a spoke gets 0.0 there.
            var values = xs.Select(x => (object)(map.TryGetValue(x, out var v) ? v : 0.0)).ToList();

            // Index 6 is labelled "Spot LED". Every other index is labelled LED 1 to LED n
            // counting from one, so index 7 becomes "LED 8".
            var m = i != 6 ? $"LED {i+1}" : "Spot LED";

            var series = new RadarSeriesData {
                Name = m,
                Value = values,
                ItemStyle = new ItemStyle { Color = colors[i % colors.Length] },
                AreaStyle = new AreaStyle { Opacity = 0.25 },
                LineStyle = new LineStyle { Width = 2 },
                Symbol = "none",
            };

            data.Add(series);
        }

        // ECharts options 
        var opts = new ChartOptions {
            Tooltip = new Tooltip { Trigger = TooltipTrigger.Item },

            Legend = new Legend {
                Show = true,
                Orient = Orient.Vertical,
                Right = "10",
                Top = "middle",
                ItemGap = 12,
                TextStyle = new TextStyle { Color = "#808080" }
            },

            Radar = new Radar {
                Indicator = indicators,
                Shape = RadarShape.Circle,
                SplitLine = new SplitLine { Show = true },
                SplitArea = new SplitArea { Show = true },
                AxisName  = new AxisName { Show = false },
            },

            DataZoom = [
                new InsideDataZoom {
                    Start = 0, End = 100,
                    FilterMode = DataZoomFilterMode.None,
                    XAxisIndex = 0d
                },
                new InsideDataZoom {
                    Start = 0, End = 100,
                    FilterMode = DataZoomFilterMode.None,
                    YAxisIndex = 0d
                },
            ],

            Series = [
                new RadarSeries {
                    Data = data,
                    Emphasis = new Emphasis { Focus = "series" } // hover focuses a line
                }
            ],
        };

        Options = opts;
    }
}
