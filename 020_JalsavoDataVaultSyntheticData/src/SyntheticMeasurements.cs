using System.Globalization;
using System.Text.Json;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;
using static Jalsavo.DataVault.SyntheticData.SyntheticDeviceMeasurements;

namespace Jalsavo.DataVault.SyntheticData;

/// <summary>Turns generated samples into measurements, as a texture instrument would write them, and into RAE.</summary>
public static class SyntheticMeasurements
{
    /// <summary>Samples are stamped one minute apart from this moment, so the same index always gives the same measurement.</summary>
    private static readonly DateTimeOffset Epoch = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Sa, the mean absolute deviation of the heights from their mean, in µm.</summary>
    public static double ArithmeticMeanHeight(HeightGrid grid)
    {
        var mean = grid.Heights.Average(value => (double)value);
        return grid.Heights.Average(value => Math.Abs(value - mean));
    }

    /// <summary>
    /// A measurement with the general info and the surface image, and for a height map a texture
    /// group with its 3D plot data and, unless left out, its Sa.
    /// </summary>
    public static MeasurementComponentMetaTuple Create(string name, string batch, int index, byte[] surfaceImage, HeightGrid? texture, Random random, bool withSa)
    {
        var timestamp = Epoch.AddMinutes(index);
        var sourceIdentifier = Hex(random, 16);
        var measurementIdentifier = Hex(random, 12);
        var children = new List<MeasurementComponent>
        {
            Composite("generalInfo",
            [
                Single("SourceIdentifier", "MStr0005", sourceIdentifier),
                Single("Name", "MStr0002", name),
                Single("Batch", "MStr0001", batch),
                Single("Index", "MInt0001", index),
                Single("dateCreated", "DT0001", timestamp.UtcDateTime),
                File("surfaceImage", "Img0008", "image/png", surfaceImage)
            ])
        };
        if (texture is not null)
        {
            var textureChildren = new List<MeasurementComponent>();
            if (withSa)
            {
                textureChildren.Add(Single("roughnessSa", "Dbl0031", Math.Round(ArithmeticMeanHeight(texture), 3)));
            }
            textureChildren.Add(File("texture3DPlotData", "Pd3D0001", "application/octet-stream", PlotJson(texture)));
            children.Add(Composite("texture", textureChildren));
        }

        return new()
        {
            Meta = new()
            {
                MeasurementIdentifier = measurementIdentifier,
                Timestamp = timestamp, SourceTimestamp = timestamp, Index = index,
                Name = name, Batch = batch, Identifier = Hex(random, 12), SourceIdentifier = sourceIdentifier
            },
            Component = new()
            {
                Type = MeasurementTypes.Composite, Identifier = measurementIdentifier, SourceIdentifier = sourceIdentifier, Timestamp = timestamp,
                Components = children
            }
        };
    }

    /// <summary>A file component holding the bytes, named after the component.</summary>
    public static MeasurementComponent File(string name, string metricId, string mimeType, byte[] data) => new()
    {
        Type = MeasurementTypes.File, Name = name, SourceIdentifier = metricId,
        Data = new FileBinaryData { FileIdentifier = null, Filename = name, MimeType = mimeType, BinaryData = data }
    };

    /// <summary>The 3D plot JSON of a height map: size, pixel size in mm, the heights and their range.</summary>
    public static byte[] PlotJson(HeightGrid grid)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("Columns", grid.Columns);
            writer.WriteNumber("Rows", grid.Rows);
            writer.WriteNumber("PixelSizeX", grid.PixelSize);
            writer.WriteNumber("PixelSizeY", grid.PixelSize);
            writer.WriteStartArray("HeightData");
            foreach (var height in grid.Heights) writer.WriteNumberValue(height);
            writer.WriteEndArray();
            writer.WriteNumber("MinValue", grid.Heights.Min());
            writer.WriteNumber("MaxValue", grid.Heights.Max());
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>One measurement as an RAE file; a failed export throws.</summary>
    public static async Task<byte[]> ToRae(MeasurementComponentMetaTuple measurement)
    {
        var options = new RaeBinaryExportOptions { Language = "en-US", IncludeFiles = true, CompressionLevel = ExportCompressionLevel.SmallestSize };
        var (results, rae) = await new RaeFileExporter().ExportMeasurementsToByteArray([measurement], options);
        var failure = results.FirstOrDefault(result => !result.Successful);
        if (failure is not null)
            throw new InvalidOperationException("The synthetic measurement could not be written as RAE: " + failure.Exception?.Message, failure.Exception);
        return rae!;
    }
}
