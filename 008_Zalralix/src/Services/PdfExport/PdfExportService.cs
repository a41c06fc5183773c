/*
 * Turns a measurement bundle into a PDF report model. GetAvailableContentAsync tells the caller
 * which metrics and graphics can be offered, and BuildReportAsync then builds one section per
 * measurement from the caller's selection. Graphics are identified by string keys: fixed "chart:"
 * keys, or keys derived from image tab labels through PdfGraphicKeys.ForImageTab. The selection
 * must carry the same keys for BuildMeasurementSection to pick them up. Histograms come from the
 * graph service, and gloss plots and image files come through the measurement service. Every
 * embedded picture passes through PrepareImage or CompositeLayers, which shrink it to a pixel
 * limit derived from the page and choose PNG or JPEG.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;
using Schema;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.Services.PdfExport;

/// <summary>
/// The IPdfExportService interface is generated from this class's public members by the
/// AutomaticInterface attribute.
/// </summary>
[AutomaticInterface.GenerateAutomaticInterface]
public class PdfExportService : IPdfExportService
{
    /// <summary>
    /// Supplies the file loader used for gloss plots and image tab files.
    /// </summary>
    private IMeasurementService _measurementService;
    /// <summary>
    /// Computes the histograms and the gloss interactive graph, which both methods run through
    /// Task.Run.
    /// </summary>
    private IGraphService _graphService;
    private ICategoryService _categoryService;
    private IStringLocalizer<Global> _localizer;

    public PdfExportService(
        IMeasurementService measurementService,
        IGraphService graphService,
        ICategoryService categoryService,
        IStringLocalizer<Global> localizer)
    {
        _measurementService = measurementService;
        _graphService = graphService;
        _categoryService = categoryService;
        _localizer = localizer;
    }

    /// <summary>
    /// How many selected measurements are probed for optional content (e.g. whether
    /// histogram or image data exists). Checking every measurement would load and
    /// parse all of their data files.
    /// </summary>
    private const int AvailabilityProbeCount = 3;

    /// <summary>
    /// Only the first AvailabilityProbeCount measurements are inspected, so an option whose data
    /// exists only in a later measurement is not offered.
    /// </summary>
    public async Task<PdfExportContent> GetAvailableContentAsync(
        MeasurementBundle bundle,
        IReadOnlyList<CompactMeasurement> measurements,
        CancellationToken cancellationToken = default)
    {
        // Metric options are taken from the bundle schema alone, filtered by IsScalarMetric, and
        // need no measurement data.
        var metrics = bundle.Metrics
            .Where(IsScalarMetric)
            .Select(metric => new PdfMetricOption(metric.MetricId, DisplayName(metric), metric.Unit))
            .ToList();

        var graphics = new List<PdfGraphicOption>();
        var seenKeys = new HashSet<string>();
        // seenKeys keeps each graphic option to one entry across all probed measurements, in the
        // order it was first found, with the label localized when it is added.
        void AddOption(string key, string label)
        {
            if (seenKeys.Add(key))
                graphics.Add(new PdfGraphicOption(key, _localizer[label]));
        }

        foreach (var measurement in measurements.Take(AvailabilityProbeCount))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var histogramData = await Task.Run(
                () => _graphService.CalculateAesthetixHistogramDataFromRaw(measurement), cancellationToken);
            // Non-empty LED area data makes all four LED histogram options available together.
            // BuildMeasurementSection still checks each list for data before drawing.
            if (histogramData.LedAreaHistogramData.Count > 0)
            {
                AddOption("chart:area-histogram", "Area Histogram");
                AddOption("chart:visibility-histogram", "Visibility Histogram");
                AddOption("chart:hue-histogram", "Hue Histogram");
                AddOption("chart:brightness-histogram", "Brightness Histogram");
            }

            if (histogramData.ScratchLengthHistogramData.Count > 0)
                AddOption("chart:scratch-lengths", "Scratch Lengths");
            if (histogramData.ScratchVisibilityHistogramData.Count > 0)
                AddOption("chart:scratch-visibility", "Scratch Visibility");

            // The parsed plot is discarded here; only the flag matters for offering the option.
            // AddGloss resolves it again when the report is built.
            var (hasGloss, _) = await GlossCompactMeasurementParser.TryResolveGlossPlot3D(
                measurement, _measurementService.LoadFile, cancellationToken);
            if (hasGloss)
                AddOption("chart:gloss", "Gloss");

            foreach (var imageTab in ImageTabBuilder.Build(measurement))
                AddOption(PdfGraphicKeys.ForImageTab(imageTab.Label), imageTab.Label);
        }

        return new PdfExportContent(metrics, graphics);
    }

    public Task<PdfReport> BuildReportAsync(
        MeasurementBundle bundle,
        IReadOnlyList<CompactMeasurement> measurements,
        PdfExportSelection selection,
        PdfPageSetup? pageSetup = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // All work, including resolving the image options, runs inside the local async function,
        // so any exception surfaces through the returned task rather than from this call.
        return BuildReportAsyncCore();

        async Task<PdfReport> BuildReportAsyncCore()
        {
            // Image limits are computed once per report and shared by every section. A null page
            // setup falls back to a default PdfPageSetup.
            var imageOptions = ResolveImageOptions(selection, pageSetup ?? new PdfPageSetup());
            // Category default values are resolved once and passed to each section, where
            // BuildMeta uses them when a measurement has no own value.
            var categoryDefaults = await CategoryColumns.ResolveDefaultMetaValues(bundle, _categoryService);
            var sections = new List<PdfMeasurementSection>();
            // Sections are built one after another in list order, so the report keeps the caller's
            // measurement order.
            for (var i = 0; i < measurements.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                sections.Add(await BuildMeasurementSection(
                    bundle, measurements[i], selection, imageOptions, categoryDefaults, cancellationToken));
                // Progress is the fraction of finished sections: with 4 measurements it reports
                // 0.25, 0.5, 0.75 and 1.0. An empty list reports nothing and yields a report with
                // no sections.
                progress?.Report((i + 1d) / measurements.Count);
            }

            return new PdfReport
            {
                Info = new PdfDocumentInfo
                {
                    Title = bundle.Name,
                    CreatedAt = DateTime.Now,
                    CoverFields =
                    [
                        new PdfCoverField(_localizer["General"], _localizer["Project"], bundle.Name),
                        new PdfCoverField(_localizer["General"], _localizer["Measurements"],
                            measurements.Count.ToString(CultureInfo.InvariantCulture)),
                    ],
                },
                Labels = new PdfReportLabels
                {
                    Metrics = _localizer["Metrics"],
                    Metric = _localizer["Metric"],
                    Value = _localizer["Value"],
                    Charts = _localizer["Graphs"],
                    Images = _localizer["Images"],
                    GeneratedOn = _localizer["Generated on"],
                    Page = _localizer["Page"],
                    Of = _localizer["of"],
                },
                Measurements = sections,
            };
        }
    }

    private static ImageOutputOptions ResolveImageOptions(PdfExportSelection selection, PdfPageSetup page)
    {
        // The quality is forced into 10 to 100, so a requested 5 becomes 10 and 120 becomes 100.
        var jpegQuality = Math.Clamp(selection.JpegQuality, 10, 100);

        // With no DPI limit the maximum is int.MaxValue, so ClampSize never shrinks anything.
        if (selection.MaxImageDpi is not { } dpi)
            return new ImageOutputOptions(int.MaxValue, jpegQuality);

        var (widthMm, heightMm) = PdfPaperFormat.SizeMm(page.Format);
        // In landscape the paper's height becomes the usable width.
        var pageWidthMm = page.Landscape ? heightMm : widthMm;
        // Content width is never taken below 50 mm, even when margins consume the page.
        var contentWidthMm = Math.Max(
            50d,
            pageWidthMm - page.MarginLeftMm - page.MarginRightMm
        );
        // Millimetres are converted to inches and then to pixels. A 210 mm width with 20 mm
        // margins on each side gives 170 mm, and at 150 dpi 170 / 25.4 × 150 ≈ 1003.9, rounded to
        // 1004 px.
        var maxDimensionPx = (int)Math.Round(contentWidthMm / 25.4 * dpi);
        return new ImageOutputOptions(maxDimensionPx, jpegQuality);
    }

    private async Task<PdfMeasurementSection> BuildMeasurementSection(
        MeasurementBundle bundle,
        CompactMeasurement measurement,
        PdfExportSelection selection,
        ImageOutputOptions imageOptions,
        IReadOnlyDictionary<string, string> categoryDefaults,
        CancellationToken cancellationToken)
    {
        var charts = new List<PdfChart>();
        var images = new List<PdfImage>();

        // Adds a chart only when its key was selected and its data list is non-empty. Otherwise
        // the graphic is silently left out for this measurement.
        void AddHistogramChart(string key, string label, List<GraphCoord[]> data)
        {
            if (selection.GraphicKeys.Contains(key) && data.Count > 0)
                charts.Add(new PdfChart(_localizer[label], PdfChartFactory.HistogramJson(data), 75d));
        }

        // The histogram computation is costly, so it runs only when at least one selected "chart:"
        // key other than gloss needs it.
        var needsHistograms = selection.GraphicKeys.Any(key => key.StartsWith("chart:", StringComparison.Ordinal) && key != "chart:gloss");
        var histograms = needsHistograms ? await Task.Run(() => _graphService.CalculateAesthetixHistogramDataFromRaw(measurement), cancellationToken) : null;
        if (histograms != null)
        {
            AddHistogramChart("chart:area-histogram", "Area Histogram", histograms.LedAreaHistogramData);
            AddHistogramChart("chart:visibility-histogram", "Visibility Histogram", histograms.LedVisibilityHistogramData);
            // A selected hue histogram yields two charts with the same title: a spider chart and a
            // bar histogram of the same data.
            if (selection.GraphicKeys.Contains("chart:hue-histogram") && histograms.LedHueHistogramData.Count > 0)
            {
                charts.Add(new PdfChart(_localizer["Hue Histogram"], PdfChartFactory.HueSpiderJson(histograms.LedHueHistogramData), 75d));
                charts.Add(new PdfChart(_localizer["Hue Histogram"], PdfChartFactory.HistogramJson(histograms.LedHueHistogramData), 75d));
            }
            AddHistogramChart("chart:brightness-histogram", "Brightness Histogram", histograms.LedBrightnessHistogramData);
            AddHistogramChart("chart:scratch-lengths", "Scratch Lengths", histograms.ScratchLengthHistogramData);
            AddHistogramChart("chart:scratch-visibility", "Scratch Visibility", histograms.ScratchVisibilityHistogramData);
        }

        if (selection.GraphicKeys.Contains("chart:gloss"))
            await AddGloss(measurement, charts, images, imageOptions, cancellationToken);

        // Image tabs are rebuilt per measurement and matched by the key derived from their label,
        // the same derivation used when the options were offered.
        foreach (var imageTab in ImageTabBuilder.Build(measurement))
        {
            if (selection.GraphicKeys.Contains(PdfGraphicKeys.ForImageTab(imageTab.Label)))
                await AddImageTab(imageTab, images, imageOptions, cancellationToken);
        }

        return new PdfMeasurementSection
        {
            Title = MeasurementTitle(measurement),
            Meta = BuildMeta(bundle, measurement, categoryDefaults),
            Metrics = BuildMetrics(bundle, measurement, selection),
            Charts = charts,
            Images = images,
        };
    }

    /// <summary>
    /// Prefers the "Meta_Index" meta value over the measurement's own Index. Index 7 and name "A"
    /// give "#7 A", and a blank name gives "#7".
    /// </summary>
    private static string MeasurementTitle(CompactMeasurement measurement)
    {
        var index = (object?)measurement.GetMetaFor("Meta_Index") ?? measurement.Index;
        return string.IsNullOrWhiteSpace(measurement.Name) ? $"#{index}" : $"#{index} {measurement.Name}";
    }

    private List<PdfKeyValue> BuildMeta(MeasurementBundle bundle, CompactMeasurement measurement, IReadOnlyDictionary<string, string> categoryDefaults)
    {
        var meta = new List<PdfKeyValue>();
        foreach (var metric in bundle.Meta)
        {
            // The index is skipped because MeasurementTitle already shows it.
            if (metric.MetricId == "Meta_Index") continue;
            // Category values live on the category, not on the measurement itself.
            var raw = (object?)measurement.GetMetaFor(metric.MetricId) ?? categoryDefaults.GetValueOrDefault(metric.MetricId);
            var value = FormatValue(raw, metric);
            // Entries whose formatted value is null or blank are left out of the section.
            if (!string.IsNullOrWhiteSpace(value))
                meta.Add(new PdfKeyValue(MetaDisplayName(metric), value));
        }
        return meta;
    }

    private List<PdfMetricValue> BuildMetrics(MeasurementBundle bundle, CompactMeasurement measurement, PdfExportSelection selection)
    {
        var metrics = new List<PdfMetricValue>();
        foreach (var metric in bundle.Metrics)
        {
            // Only metrics the caller selected are included, in the bundle's metric order rather
            // than the selection's.
            if (!selection.MetricIds.Contains(metric.MetricId)) continue;
            var value = FormatValue(measurement.GetDataFor(metric.MetricId), metric);
            if (!string.IsNullOrWhiteSpace(value))
                metrics.Add(new PdfMetricValue(DisplayName(metric), value, metric.Unit));
        }
        return metrics;
    }

    private async Task AddGloss(
        CompactMeasurement measurement,
        List<PdfChart> charts,
        List<PdfImage> images,
        ImageOutputOptions imageOptions,
        CancellationToken cancellationToken)
    {
        var (hasGloss, gloss) = await GlossCompactMeasurementParser.TryResolveGlossPlot3D(
            measurement, _measurementService.LoadFile, cancellationToken);
        // A measurement without a resolvable gloss plot contributes nothing.
        if (!hasGloss || gloss == null)
            return;

        int indicatorX, indicatorY;
        // The indicator is placed at the parsed pixel, clamped into the grid: with 100 columns, an
        // X of 130 becomes 99 and a negative X becomes 0. Without a parsed pixel it sits at the
        // grid centre.
        if (GlossCompactMeasurementParser.TryParseComPixel(measurement, out var pixel))
        {
            indicatorX = (int)Math.Clamp(pixel.X, 0d, gloss.Columns - 1);
            indicatorY = (int)Math.Clamp(pixel.Y, 0d, gloss.Rows - 1);
        }
        else
        {
            indicatorX = gloss.Columns / 2;
            indicatorY = gloss.Rows / 2;
        }

        var snapshot = await Task.Run(
            () => _graphService.BuildGlossInteractiveGraph(
                measurement,
                1,
                indicatorX,
                indicatorY,
                horizontalSlice: true,
                plot: gloss,
                palette: HeightmapPalette.GreyScale), cancellationToken);

        // The rendered heightmap and the profile line are added independently, so either may
        // appear without the other.
        if (snapshot.ImagePng != null)
        {
            var original = snapshot.ImagePng;
            var (bytes, mime) = await Task.Run(() => PrepareImage(original, imageOptions), cancellationToken);
            images.Add(new PdfImage(_localizer["Gloss"], bytes, mime));
        }

        if (snapshot.ProfileLine.Count > 0)
        {
            charts.Add(new PdfChart(
                _localizer["Gloss"],
                PdfChartFactory.ProfileLineJson(snapshot.ProfileLine, snapshot.ProfileYAxisMax, _localizer["Degrees [°]"], _localizer["Value"]),
                75d));
        }
    }

    private async Task AddImageTab(ImageTab imageTab, List<PdfImage> images, ImageOutputOptions options, CancellationToken cancellationToken)
    {
        // Only files whose MIME type starts with "image/" are embedded. A tab with none adds
        // nothing.
        var files = imageTab.FileCollections
            .SelectMany(fileCollection => fileCollection.Files)
            .Where(file => file.MimeType?.StartsWith("image/") == true)
            .ToList();
        if (files.Count == 0)
            return;

        // Contribution tabs are merged into one picture. Every other tab type yields one image per
        // file.
        if (imageTab.Type is ImageTabType.MltLedContributions or ImageTabType.MltLedContributionOverlay)
        {
            var layers = new List<byte[]>();
            foreach (var file in files)
                layers.Add(await _measurementService.LoadFile(file.Id));
            var (combined, mime) = await Task.Run(() => CompositeLayers(layers, options), cancellationToken);
            images.Add(new PdfImage(_localizer[imageTab.Label], combined, mime));
            return;
        }

        for (var i = 0; i < files.Count; i++)
        {
            var original = await _measurementService.LoadFile(files[i].Id);
            var (bytes, mime) = await Task.Run(() => PrepareImage(original, options), cancellationToken);
            // LED layer files are labelled by position, so the file order decides which LED name
            // each image gets.
            var label = imageTab.Type == ImageTabType.MltLedLayers
                ? LedImageLabel(i)
                : _localizer[imageTab.Label].Value;
            images.Add(new PdfImage(label, bytes, mime));
        }
    }

    private static string LedImageLabel(int index)
    {
        string[] labels = ["LED 1 (0°)", "LED 2 (60°)", "LED 3 (120°)", "LED 4 (180°)", "LED 5 (240°)", "LED 6 (300°)", "Spot LED"];
        // Positions past the seven named labels fall back to a numbered name: index 7 gives "LED
        // 8".
        return index < labels.Length ? labels[index] : $"LED {index + 1}";
    }

    /// <summary>Stacks per-LED layers onto the first layer as a single image.</summary>
    private static (byte[] Bytes, string Mime) CompositeLayers(List<byte[]> layers, ImageOutputOptions options)
    {
        // The caller's non-empty file check guarantees layers[0] exists. Its size fixes the canvas
        // that every later layer is resized to.
        using var baseImage = Image.Load(layers[0]);
        foreach (var layer in layers.Skip(1))
        {
            using var overlay = Image.Load(layer);
            if (overlay.Width != baseImage.Width || overlay.Height != baseImage.Height)
                overlay.Mutate(x => x.Resize(baseImage.Width, baseImage.Height));
            // Each layer is drawn at full opacity over what is already on the canvas, so later
            // layers cover earlier ones wherever they are not transparent.
            baseImage.Mutate(x => x.DrawImage(overlay, 1f));
        }
        ClampSize(baseImage, options.MaxDimension);
        using var ms = new MemoryStream();
        // The output format follows only the first layer: PNG if it has alpha, otherwise JPEG with
        // the configured quality.
        if (HasAlpha(layers[0]))
        {
            baseImage.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            return (ms.ToArray(), "image/png");
        }
        baseImage.Save(ms, CreateJpegEncoder(options));
        return (ms.ToArray(), "image/jpeg");
    }

    private static JpegEncoder CreateJpegEncoder(ImageOutputOptions options)
    {
        return new JpegEncoder
        {
            Quality = options.JpegQuality,
            ColorType = JpegColorType.Rgb,
        };
    }

    /// <summary>Keeps transparent images lossless (unchanged when small enough), re-encodes opaque ones as JPEG.</summary>
    private static (byte[] Bytes, string Mime) PrepareImage(byte[] bytes, ImageOutputOptions options)
    {
        // Transparent images that already fit are returned as the original bytes with their
        // detected MIME type. Larger ones are shrunk and saved as PNG. Opaque images are always
        // re-encoded as JPEG, even when they already fit.
        if (HasAlpha(bytes))
        {
            using var transparentImage = Image.Load(bytes);
            if (transparentImage.Width <= options.MaxDimension && transparentImage.Height <= options.MaxDimension)
                return (bytes, Image.DetectFormat(bytes).DefaultMimeType);

            ClampSize(transparentImage, options.MaxDimension);
            using var resizedPng = new MemoryStream();
            transparentImage.Save(resizedPng, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            return (resizedPng.ToArray(), "image/png");
        }

        using var image = Image.Load(bytes);
        ClampSize(image, options.MaxDimension);
        using var ms = new MemoryStream();
        image.Save(ms, CreateJpegEncoder(options));
        return (ms.ToArray(), "image/jpeg");
    }

    private static bool HasAlpha(byte[] bytes)
    {
        // Only the header is read through Identify, so the image is not decoded here. A null or
        // None alpha representation counts as opaque.
        var info = Image.Identify(bytes);
        return info.PixelType.AlphaRepresentation is not (null or SixLabors.ImageSharp.PixelFormats.PixelAlphaRepresentation.None);
    }

    private static void ClampSize(Image image, int maxDimension)
    {
        // Images within the limit on both sides are left untouched.
        if (image.Width <= maxDimension && image.Height <= maxDimension)
            return;

        // The smaller scale factor keeps the aspect ratio. For 4000×3000 with a limit of 1004, the
        // ratio is min(0.251, 0.335) = 0.251, giving 1004×753. Math.Max keeps very thin images at
        // least 1 px wide or high.
        var ratio = Math.Min((double)maxDimension / image.Width, (double)maxDimension / image.Height);
        image.Mutate(x => x.Resize(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio))));
    }

    /// <summary>What the export does to an image before embedding it.</summary>
    private sealed record ImageOutputOptions(int MaxDimension, int JpegQuality);

    /// <summary>
    /// Keeps integer, decimal and string metrics whose display mode is unset or Visible. Only these
    /// are offered as selectable metrics.
    /// </summary>
    private static bool IsScalarMetric(Schema.Metric metric) =>
        metric.DataType is Schema.DataTypes.Integer or Schema.DataTypes.Decimal or Schema.DataTypes.Decimal or Schema.DataTypes.String &&
        metric.DisplayMode is null or Schema.DisplayMode.Visible;

    private string MetaDisplayName(Schema.Metric metric)
    {
        return MetricDisplayNames.MetaDisplayName(metric, _localizer);
    }

    private static string DisplayName(Schema.Metric metric)
    {
        return MetricDisplayNames.DisplayName(metric);
    }

    /// <summary>
    /// Null and non-finite decimals become null, which the callers drop. Dates use a fixed
    /// invariant format. Decimals honour "percent" and DecimalPlaces, with 2 as the default: 0.1234
    /// as a percent gives "12.34". Anything else falls back to ToString.
    /// </summary>
    private static string? FormatValue(object? value, Schema.Metric metric)
    {
        return value switch
        {
            null => null,
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _ when metric.DataType == Schema.DataTypes.Decimal &&
                   Zalralix.Helpers.NumericConversion.ToNullableDouble(value) is { } number =>
                !double.IsFinite(number)
                    ? null
                    : (metric.Format == "percent" ? number * 100d : number).ToString(
                        $"F{metric.DecimalPlaces ?? 2}",
                        CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
