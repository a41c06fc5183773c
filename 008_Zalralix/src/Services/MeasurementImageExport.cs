namespace Zalralix.Services;

using System.Globalization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Services.Gloss;
using Zalralix.Services.ImageLab;
using SixLabors.ImageSharp;
using Image = SixLabors.ImageSharp.Image;

/// Writes a measurement's height maps and images out as ordinary, portable files.
///
/// <para>
/// Every image is written as PNG: one stored as PNG is passed through unchanged, any other is
/// re-encoded. Height maps are written as CSV, and also as X3P where the host can write it and
/// the map's unit is known.
/// </para>
public sealed class MeasurementImageExport {
    private readonly IMeasurementService measurements;
    private readonly ITopographyExportService? topography;

    public const string X3p = "x3p";
    public const string Csv = "csv";
    public const string Png = "png";

    public MeasurementImageExport(IMeasurementService measurements, ITopographyExportService? topography = null) {
        this.measurements = measurements;
        this.topography = topography;
    }

    /// Every source that can be exported, with the number of images it holds and the formats
    /// it can be written in.
    public IReadOnlyList<MeasurementImageSource> Sources(CompactMeasurement measurement, MeasurementBundle? bundle) {
        List<HeightmapMetricDescriptor> heightmaps = HeightmapMetricConvention.DescribeBundle(bundle);
        return [.. ImageLabImageLoader.DescribeSources(measurement, bundle).Select(source => {
            if (source.IsHeightmap) {
                string? unit = heightmaps.FirstOrDefault(descriptor => descriptor.MetricId == source.Id)?.Unit;
                // X3P is offered only when a host can write it and the unit converts to metres;
                // otherwise CSV alone.
                IReadOnlyList<string> formats = (topography?.IsAvailable ?? false) && TopographyUnits.MetresPer(unit) is not null
                    ? [X3p, Csv]
                    : [Csv];
                // A height map always counts as one source image, whatever the measurement stores.
                return new MeasurementImageSource(source.Id, source.Label, IsHeightmap: true, unit, 1, formats);
            }
            int count = StoredImages(measurement, source.Id).Count;
            return new MeasurementImageSource(source.Id, source.Label, IsHeightmap: false, Unit: null, count, [Png]);
        })];
    }

    /// The file for one source in one format.
    public async Task<MeasurementImageFile> Build(
        CompactMeasurement measurement,
        MeasurementImageSource source,
        string format,
        int imageIndex = 0,
        CancellationToken cancellationToken = default) {

        // A format is checked against the source's own list, so Build never attempts a format
        // Sources did not offer.
        if (!source.Formats.Contains(format)) {
            throw new NotSupportedException(
                $"{source.Label} cannot be written as {format}; it can be written as {string.Join(", ", source.Formats)}.");
        }
        if (!source.IsHeightmap) {
            return await StoredImage(measurement, source, imageIndex, cancellationToken);
        }

        (bool resolved, GlossPlot3DData? plot) = await GlossCompactMeasurementParser.TryResolvePlot3D(
            measurement, source.Id, measurements.LoadFile, cancellationToken);
        if (!resolved || plot is null) {
            throw new InvalidOperationException($"The height map {source.Label} of this measurement could not be read.");
        }

        // A null from ToX3p is reported as NotSupported and does not reach the caller as empty
        // content.
        byte[] content = format == X3p
            ? topography?.ToX3p(plot, source.Unit, measurement, source.Id)
                ?? throw new NotSupportedException("X3P cannot be written in this host.")
            : HeightmapCsv(plot);
        return new MeasurementImageFile(content, plot.Columns, plot.Rows, plot.PixelSizeX, plot.PixelSizeY);
    }

    /// The height map as comma separated values: one line per row, rows written from the
    /// last to the first, unnamed columns in the measurement's own order. Missing values
    /// are written as NaN.
    public static byte[] HeightmapCsv(GlossPlot3DData plot) {
        // The capacity is a guess of about ten characters per value; it only saves regrowth and
        // caps nothing.
        System.Text.StringBuilder text = new(plot.Columns * plot.Rows * 10);
        for (int row = 0; row < plot.Rows; row++) {
            // Rows are read from the last to the first, so the first CSV line is the top row of
            // the stored map; with 3 rows of 4 columns, CSV line 0 reads from offset 8 and line 2
            // from offset 0.
            int offset = (plot.Rows - 1 - row) * plot.Columns;
            for (int column = 0; column < plot.Columns; column++) {
                if (column > 0) text.Append(',');
                float height = plot.HeightData[offset + column];
                // "R" with the invariant culture writes a value that parses back to the same
                // float, with a dot as decimal separator, so the comma stays free as the field
                // separator. Infinities are written as NaN as well.
                text.Append(float.IsFinite(height)
                    ? height.ToString("R", CultureInfo.InvariantCulture)
                    : "NaN");
            }
            text.Append("\r\n");
        }
        return System.Text.Encoding.UTF8.GetBytes(text.ToString());
    }

    /// Writes the content to a staging file beside the destination and moves it onto the
    /// destination only once every byte is down.
    public static async Task Write(string path, byte[] content, bool overwrite, CancellationToken cancellationToken = default) {
        // A fresh GUID per call keeps two writes to one destination from sharing a staging file.
        string staging = $"{path}.{Guid.NewGuid():N}.tmp";
        try {
            await File.WriteAllBytesAsync(staging, content, cancellationToken);
            // The destination only ever holds a complete file. Without overwrite, an existing
            // destination makes the move throw and is left untouched.
            File.Move(staging, path, overwrite);
        }
        finally {
            // After a successful move the staging name no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(staging);
        }
    }

    private async Task<MeasurementImageFile> StoredImage(
        CompactMeasurement measurement,
        MeasurementImageSource source,
        int imageIndex,
        CancellationToken cancellationToken) {
        List<FileReference> files = StoredImages(measurement, source.Id);
        if (imageIndex < 0 || imageIndex >= files.Count) {
            throw new ArgumentOutOfRangeException(nameof(imageIndex),
                $"{source.Label} holds {files.Count} image(s); imageIndex {imageIndex} is not one of them.");
        }
        byte[] bytes = await measurements.LoadFile(files[imageIndex].Id);
        // LoadFile takes no token, so cancellation is checked once the bytes are in, before
        // decoding.
        cancellationToken.ThrowIfCancellationRequested();
        using Image image = Image.Load(bytes);
        // The stored MIME type decides passthrough; its exact case must be "image/png", and any
        // other value is re-encoded.
        if (files[imageIndex].MimeType == "image/png") {
            return new MeasurementImageFile(bytes, image.Width, image.Height);
        }
        using MemoryStream png = new();
        await image.SaveAsPngAsync(png, cancellationToken);
        return new MeasurementImageFile(png.ToArray(), image.Width, image.Height);
    }

    /// <summary>
    /// Images of a source are gathered across all its file collections in stored order, and that
    /// order is what imageIndex counts. Files with no MIME type are left out.
    /// </summary>
    private static List<FileReference> StoredImages(CompactMeasurement measurement, string sourceId)
        => [.. measurement.Files
            .Where(collection => collection.SourceId == sourceId)
            .SelectMany(collection => collection.Files)
            .Where(file => file.MimeType?.StartsWith("image/", StringComparison.Ordinal) == true)];
}
