/*
 * Tests the RAE porters and the dictionary converter. A composite measurement is exported to bytes
 * at two compression levels, imported back and checked field by field. A buffer lacking the RAE
 * header must be refused, and the JSON export must write the short property names.
 * GenericDictionaryConverters must rebuild typed lists and enums from loosely typed dictionaries.
 */
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;

namespace DataVault.Tests;

public class RaeRoundTripTests
{
    /// <summary>
    /// Builds one composite root with four children that cover the data shapes the round trip
    /// checks: single, curve, value and a file reference with hash and image metadata.
    /// </summary>
    private static MeasurementComponentMetaTuple Sample()
    {
        // A fixed time at offset zero lets the imported timestamp be compared exactly.
        var time = new DateTimeOffset(2026, 3, 4, 10, 20, 30, TimeSpan.Zero);
        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                Identifier = "meta-1",
                MeasurementIdentifier = "m-1",
                MeasurementType = MeasurementTypes.Composite,
                Timestamp = time,
                Name = "Panel A",
                Tags = ["door", "left"],
                CategoryAssignments = new Dictionary<string, string> { ["grade"] = "A" }
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Composite,
                SourceIdentifier = "root",
                Timestamp = time,
                Source = new MeasurementSource { DeviceIdentifier = "SN-42", LocationName = "Lab" },
                Components =
                [
                    new MeasurementComponent
                    {
                        // Only this child carries unit and accuracy metadata, which is read back
                        // from the first child.
                        Type = MeasurementTypes.Single, SourceIdentifier = "gloss60",
                        Data = new SingleMeasurementData { Value = 87.25 },
                        Metadata = new Metadata<MeasurementComponent> { Unit = "GU", Accuracy = "0.1" }
                    },
                    new MeasurementComponent
                    {
                        Type = MeasurementTypes.Curve, SourceIdentifier = "spectrum",
                        Data = new SingleMeasurementData { Value = new[] { 0.1, 2.0, 0.35 } }
                    },
                    new MeasurementComponent
                    {
                        Type = MeasurementTypes.Value, SourceIdentifier = "count",
                        Data = new SingleMeasurementData { Value = 3 }
                    },
                    new MeasurementComponent
                    {
                        Type = MeasurementTypes.FileReference, SourceIdentifier = "image",
                        Data = new FileReferenceData
                        {
                            FileIdentifier = "file-9", Filename = "a.png", MimeType = "image/png",
                            HashData = new HashData { Algorithm = HashAlgorithms.Sha256, Hash = "abc" },
                            Metadata = new FileMetadata
                            {
                                Image = new ImageMetadata
                                {
                                    Region = new ImageRegionMetadata { X = 1, Y = 2, Width = 30, Height = 40, SourceWidth = 300, SourceHeight = 400 },
                                    Scale = new ImageScaleMetadata { MillimetersPerPixel = 0.02 }
                                }
                            }
                        }
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Both an uncompressed and a compressed export must import to the same measurement.
    /// </summary>
    [Theory]
    [InlineData(ExportCompressionLevel.None)]
    [InlineData(ExportCompressionLevel.Balanced)]
    public async Task Rae_file_round_trip_keeps_the_measurement(ExportCompressionLevel compression)
    {
        // The exporter returns a result per measurement plus the bytes, and the bytes go straight
        // to the importer.
        var (results, bytes) = await new RaeFileExporter().ExportMeasurementsToByteArray(
            [Sample()], new RaeBinaryExportOptions { Language = "en-US", CompressionLevel = compression });
        // A failed result shows its exception text as the assertion message.
        Assert.All(results, result => Assert.True(result.Successful, result.Exception?.ToString()));

        var payload = await new RaeFileImporter().ImportMeasurementsFromByteArray(bytes!);

        var tuple = Assert.Single(payload.Measurements);
        Assert.Equal("m-1", tuple.Meta.MeasurementIdentifier);
        Assert.Equal("Panel A", tuple.Meta.Name);
        Assert.Equal(MeasurementTypes.Composite, tuple.Meta.MeasurementType);
        Assert.Equal(new DateTimeOffset(2026, 3, 4, 10, 20, 30, TimeSpan.Zero), tuple.Meta.Timestamp);
        Assert.Equal(["door", "left"], tuple.Meta.Tags);
        Assert.Equal("A", tuple.Meta.CategoryAssignments!["grade"]);

        var root = tuple.Component;
        Assert.Equal(MeasurementTypes.Composite, root.Type);
        Assert.Equal("SN-42", Assert.IsType<MeasurementSource>(root.Source).DeviceIdentifier);
        // Children keep their order, so each one is read back by index.
        Assert.Equal(4, root.Components!.Count);

        var gloss = root.Components[0];
        Assert.Equal(87.25, Assert.IsType<SingleMeasurementData>(gloss.Data).Value);
        Assert.Equal("GU", gloss.Metadata!.Unit);

        var spectrum = root.Components[1];
        Assert.Equal(MeasurementTypes.Curve, spectrum.Type);
        // The curve comes back as the same three numbers in the same order.
        Assert.Equal(new[] { 0.1, 2.0, 0.35 }, Assert.IsType<SingleMeasurementData>(spectrum.Data).Value);

        var count = root.Components[2];
        Assert.Equal(MeasurementTypes.Value, count.Type);
        Assert.Equal(3, Assert.IsType<SingleMeasurementData>(count.Data).Value);

        // The file reference keeps its ids, hash algorithm and the full image region and scale.
        var file = Assert.IsType<FileReferenceData>(root.Components[3].Data);
        Assert.Equal(("file-9", "a.png", "image/png"), (file.FileIdentifier, file.Filename, file.MimeType));
        Assert.Equal(HashAlgorithms.Sha256, file.HashData!.Algorithm);
        Assert.Equal(new ImageRegionMetadata { X = 1, Y = 2, Width = 30, Height = 40, SourceWidth = 300, SourceHeight = 400 },
                     file.Metadata!.Image!.Region);
        Assert.Equal(0.02, file.Metadata.Image.Scale.MillimetersPerPixel);
    }

    [Fact]
    public async Task Rae_import_rejects_a_file_without_the_rae_header()
    {
        // Thirty-two zero bytes carry no RAE header, so the importer throws IOException instead of
        // reading them.
        await Assert.ThrowsAsync<IOException>(() =>
            new RaeFileImporter().ImportMeasurementsFromByteArray(new byte[32]));
    }
}

public class RaeJsonExportTests
{
    [Fact]
    public async Task Rae_json_export_writes_the_short_dto_names()
    {
        var tuple = new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta { Identifier = "meta-1", Name = "Panel A" },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.FileReference,
                Data = new FileReferenceData { FileIdentifier = "file-9", MimeType = "image/png" },
                Metadata = new Metadata<MeasurementComponent> { Unit = "GU" }
            }
        };

        // Only the JSON string is kept; the per-measurement results are discarded.
        var (_, json) = await new RaeFileExporter().ExportMeasurementsToJsonString([tuple], new RaeJsonExportOptions { Language = "en-US" });

        // The export puts measurements under a Data array, each with a Component object.
        var component = Newtonsoft.Json.Linq.JObject.Parse(json!)["Data"]![0]!["Component"]!;
        // The component type is written as its number, and data and meta use the short names
        // fileId, mime and unit.
        Assert.Equal((int)MeasurementTypes.FileReference, (int)component["type"]!);
        Assert.Equal("file-9", (string?)component["data"]!["fileId"]);
        Assert.Equal("image/png", (string?)component["data"]!["mime"]);
        Assert.Equal("GU", (string?)component["meta"]!["unit"]);
    }
}

public class GenericDictionaryReadTests
{
    /// <summary>
    /// Gives the converter a List of MeasurementTypes property to fill.
    /// </summary>
    private sealed class TypeFilter
    {
        public List<MeasurementTypes> Types { get; set; } = [];
    }

    [Fact]
    public void Dictionary_of_lists_reads_back_as_typed_lists()
    {
        // The inner dictionary and list are untyped, as stored; the converter must turn them into
        // the configuration's typed filter map.
        var stored = new Dictionary<string, object> { ["categoryFilters"] = new Dictionary<object, object> { ["grade"] = new List<object> { "A", "B" } } };

        var configuration = (TrainingConfiguration)GenericDictionaryConverters.FromDictionary(stored, typeof(TrainingConfiguration));

        Assert.Equal(["A", "B"], configuration.CategoryFilters["grade"]);
    }

    [Fact]
    public void List_of_enums_reads_back_from_its_camel_case_names()
    {
        // Enum values are stored as camel-case names, which must map back to the members in order.
        var stored = new Dictionary<string, object> { ["types"] = new List<object> { "fileReference", "value" } };

        var filter = (TypeFilter)GenericDictionaryConverters.FromDictionary(stored, typeof(TypeFilter));

        Assert.Equal([MeasurementTypes.FileReference, MeasurementTypes.Value], filter.Types);
    }
}
