using Jalsavo.Vault.PdfReporting.Model;
using System.Text;

namespace Jalsavo.Vault.PdfReporting;

/// <summary>
/// Builds a fully filled-out domain document for the template editor's "load sample data"
/// button and preview — a two-measurement book where each measurement carries the richest
/// mix a real one can: metrics, a bar chart, a radar chart, and a handful of images.
/// </summary>
/// <remarks>
/// The sample chart JSON here is ECharts configuration. Images are generated SVGs — no binary
/// assets bundled at all — kept deliberately small so the payload stays small.
/// </remarks>
public static class PdfSampleReport
{
    /// <summary>
    /// Two overlaid bar series: barGap "-100%" draws LED 2's bars on top of LED 1's in the same
    /// slot, and 0.5 opacity keeps both visible. The grid's right of 90 leaves room for the
    /// vertical legend pinned to the right edge.
    /// </summary>
    private const string SampleBarChartJson = """
        {
          "legend": { "show": true, "orient": "vertical", "right": 0, "top": "middle" },
          "grid": { "left": 0, "right": 90, "top": 10, "bottom": 30, "containLabel": true },
          "xAxis": { "type": "category", "data": ["0", "50", "100", "150", "200", "250", "300"] },
          "yAxis": { "type": "value" },
          "series": [
            { "name": "LED 1", "type": "bar", "barGap": "-100%", "itemStyle": { "color": "#ff00ff", "opacity": 0.5 }, "data": [4, 14, 28, 22, 11, 5, 1] },
            { "name": "LED 2", "type": "bar", "barGap": "-100%", "itemStyle": { "color": "#99cc66", "opacity": 0.5 }, "data": [2, 9, 21, 26, 16, 6, 2] }
          ]
        }
        """;

    /// <summary>
    /// Six spokes at 60° steps cover the full circle; each max of 30 sits above the largest sample
    /// value (25), so no series touches the rim.
    /// </summary>
    private const string SampleRadarChartJson = """
        {
          "legend": { "show": true, "orient": "vertical", "right": 0, "top": "middle" },
          "radar": {
            "shape": "circle",
            "indicator": [
              { "name": "0°", "max": 30 }, { "name": "60°", "max": 30 }, { "name": "120°", "max": 30 },
              { "name": "180°", "max": 30 }, { "name": "240°", "max": 30 }, { "name": "300°", "max": 30 }
            ]
          },
          "series": [
            {
              "type": "radar",
              "data": [
                { "name": "LED 1", "value": [12, 18, 24, 20, 14, 9], "itemStyle": { "color": "#ff00ff" }, "areaStyle": { "opacity": 0.25 }, "symbol": "none" },
                { "name": "LED 2", "value": [8, 14, 19, 25, 17, 12], "itemStyle": { "color": "#99cc66" }, "areaStyle": { "opacity": 0.25 }, "symbol": "none" }
              ]
            }
          ]
        }
        """;

    /// <summary>
    /// The sample document for the template editor, optionally carrying the caller's labels;
    /// without them a default <see cref="PdfReportLabels"/> is used.
    /// </summary>
    public static PdfReport Create(PdfReportLabels? labels = null) => new()
    {
        Info = new PdfDocumentInfo
        {
            Title = "Measurement Report",
            Subtitle = "Sample Preview",
            CreatedAt = new DateTime(2026, 1, 15, 14, 30, 0),
            CoverFields =
            [
                new PdfCoverField("General", "Project", "Demo Book"),
                new PdfCoverField("General", "Measurements", "2"),
                new PdfCoverField("Company", "Name", "ACME Coatings Ltd"),
                new PdfCoverField("Company", "Operator", "J. Doe"),
            ],
        },
        Labels = labels ?? new PdfReportLabels(),
        Measurements =
        [
            CreateMeasurement("#1 Sample A"),
            CreateMeasurement("#2 Sample B"),
        ],
    };

    /// <summary>
    /// Both sample measurements share identical content and differ only by title, so the preview
    /// shows the repeated per-measurement layout rather than varied data.
    /// </summary>
    private static PdfMeasurementSection CreateMeasurement(string title) => new()
    {
        Title = title,
        Meta =
        [
            new PdfKeyValue("Batch", "2026-01-A"),
            new PdfKeyValue("Comment", "Reference panel, cleaned before measuring"),
        ],
        Metrics =
        [
            new PdfMetricValue("Gloss 60°", "87.20", "GU"),
            new PdfMetricValue("Sparkle Area", "1240.50", "µm²"),
            new PdfMetricValue("Sparkle Visibility", "3.10"),
            new PdfMetricValue("Scratch Visibility", "0.85"),
            new PdfMetricValue("Haze", "12.40"),
            new PdfMetricValue("DOI", "94.10"),
        ],
        Charts =
        [
            new PdfChart("Area Histogram", SampleBarChartJson, HeightMm: 75),
            new PdfChart("Hue Distribution", SampleRadarChartJson, HeightMm: 75),
        ],
        Images =
        [
            new PdfImage("Surface", SampleSvg("#6699cc"), "image/svg+xml"),
            new PdfImage("LED Image", SampleSvg("#cc66cc"), "image/svg+xml"),
            new PdfImage("Grain Image", SampleSvg("#66cc99"), "image/svg+xml"),
        ],
    };

    /// <summary>
    /// A 200×150 SVG whose fill colour is interpolated twice, so each image differs only by colour;
    /// the markup is returned as UTF-8 bytes and paired with "image/svg+xml" by the caller.
    /// </summary>
    private static byte[] SampleSvg(string color) => Encoding.UTF8.GetBytes($"""
        <svg xmlns="http://www.w3.org/2000/svg" width="200" height="150" viewBox="0 0 200 150">
          <rect width="200" height="150" fill="{color}" opacity="0.25"/>
          <circle cx="100" cy="75" r="40" fill="{color}" opacity="0.6"/>
          <text x="100" y="80" text-anchor="middle" font-family="sans-serif" font-size="12" fill="#333">Sample</text>
        </svg>
        """);
}
