/*
 * Turns histogram bins into an ECharts bar chart. OnParametersSet rebuilds the options on every
 * parameter update. Build checks the bin shape, creates one category label per bin, and puts
 * Counts in a single bar series. The small style block is emitted even when no chart is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Vizor.ECharts;

namespace Zalralix.Components;

/// <summary>
/// Bar chart of pixel counts per quantization bin. Labels use each bin's
/// midpoint. Pass <see cref="Edges"/> from
/// <see cref="BrariVio.Common.RilQuantization.Quantize"/>.
/// </summary>
public class ImageLabHistogramChart : ComponentBase {
    [Parameter] public IReadOnlyList<double> Edges { get; set; } = Array.Empty<double>();
    [Parameter] public IReadOnlyList<int>    Counts { get; set; } = Array.Empty<int>();
    [Parameter] public string                Unit   { get; set; } = "";
    [Parameter] public string                CssColor { get; set; } = "#22c55e";

    /// <summary>
    /// Set to null when the input shape is invalid, which causes BuildRenderTree to skip the chart
    /// host.
    /// </summary>
    ChartOptions? Options { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (Options != null) {
            builder.OpenComponent<ChartHost>(0);
            builder.AddComponentParameter(1, "Class", "imagelab-histogram");
            builder.AddComponentParameter(2, "Style", "flex: 0 0 auto; height: 200px; --chart-min-height: 200px;");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => {
                content.OpenComponent<EChart>(4);
                content.AddComponentParameter(5, "Options", Options);
                content.AddComponentParameter(6, "Width", "100%");
                content.AddComponentParameter(7, "Height", "100%");
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.AddMarkupContent(8, "<style>\n    .imagelab-histogram {\n        margin-top: 4px;\n    }\n</style>");
    }

    protected override void OnParametersSet() {
        Build();
    }

    void Build() {
        // N bins need N+1 edges, since bin i spans Edges[i] to Edges[i+1]. Any other pairing, or
        // having no bins, clears the chart instead of indexing out of range.
        if (Counts.Count == 0 || Edges.Count != Counts.Count + 1) {
            Options = null;
            return;
        }

        var labels = new List<string>(Counts.Count);
        for (var i = 0; i < Counts.Count; i++) {
            // The label is the bin midpoint: edges 10 and 20 give 15, which Format prints as "15".
            var mid = (Edges[i] + Edges[i + 1]) / 2.0;
            labels.Add(Format(mid));
        }

        // Animation is off, presumably so a rebuilt histogram shows at once. The axis tooltip with
        // a shadow pointer highlights the whole bar column under the cursor.
        Options = new ChartOptions {
            Animation = false,
            Tooltip = new Tooltip {
                Trigger = TooltipTrigger.Axis,
                AxisPointer = new AxisPointer { Type = AxisPointerType.Shadow }
            },
            Grid = new Grid {
                Left = "8", Right = "12", Bottom = "20", Top = "12",
                ContainLabel = true
            },
            XAxis = new XAxis {
                Type = AxisType.Category,
                Data = labels,
                Name = Unit,
                AxisLabel = new AxisLabel { Color = "#808080", HideOverlap = true },
                AxisTick = new AxisTick { AlignWithLabel = true }
            },
            YAxis = new YAxis {
                Type = AxisType.Value,
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine {
                    LineStyle = new LineStyle { Color = "#7e7e7e8f" }
                }
            },
            Series = new List<ISeries> {
                new BarSeries {
                    Name = "Count",
                    Data = Counts.Select<int, object>(c => c).ToList(),
                    BarCategoryGap = "10%",
                    ItemStyle = new ItemStyle { Color = CssColor },
                    Label = new Label { Show = false }
                }
            }
        };
    }

    static string Format(double value) {
        // 3 significant-ish digits keeps tick labels tiny.
        var abs = Math.Abs(value);
        // The number of decimals drops as magnitude grows, so 150.4 prints as "150", 12.34 as
        // "12.3" and 1.234 as "1.23". Trailing zeros are omitted because of the # placeholders.
        var fmt = abs >= 100 ? "0"
                : abs >= 10  ? "0.#"
                :              "0.##";
        // The invariant culture keeps the decimal point a dot whatever the user's locale.
        return value.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }
}
