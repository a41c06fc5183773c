using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.AppearanceElements.Porters.Business.Entities;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.Sdk.Porter.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Porters.Tests;

public sealed class RaeTests
{
    private static MeasurementComponentMetaTuple Sample() => new()
    {
        Meta = new MeasurementMeta
        {
            MeasurementIdentifier = "m-1",
            Name = "Panel 1",
            SourceTimestamp = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Tags = ["a", "b"],
        },
        Component = new MeasurementComponent
        {
            Type = MeasurementTypes.Composite,
            Name = "Panel 1",
            Components =
            [
                new MeasurementComponent { Type = MeasurementTypes.Single, SourceIdentifier = "GLOSS_60", Name = "GLOSS_60", Data = new SingleMeasurementData { Value = 92.5 } },
                new MeasurementComponent { Type = MeasurementTypes.Single, SourceIdentifier = "NOTE", Name = "NOTE", Data = new SingleMeasurementData { Value = "ok" } },
            ],
        },
    };

    private static string Json(MeasurementComponentMetaTuple tuple) => JsonConvert.SerializeObject(tuple.ToGenericDto());

    [Theory]
    [InlineData(ExportCompressionLevel.None)]
    [InlineData(ExportCompressionLevel.SmallestSize)]
    public async Task Binary_rae_reads_back_what_was_written(ExportCompressionLevel level)
    {
        var written = Sample();
        var (exported, bytes) = await new RaeFileExporter().ExportMeasurementsToByteArray([written], new RaeBinaryExportOptions { Language = "en-US", CompressionLevel = level });
        var path = Path.Combine(Path.GetTempPath(), $"porters-{Guid.NewGuid():N}.rae");
        await File.WriteAllBytesAsync(path, bytes!);
        try
        {
            var payload = await new RaeFileImporter().ImportMeasurementsFromByteArray(await File.ReadAllBytesAsync(path));

            Assert.True(Assert.Single(exported).Successful);
            Assert.True(Assert.Single(payload.Results).Successful);
            Assert.Equal(Json(written), Json(Assert.Single(payload.Measurements)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Json_rae_reads_back_what_was_written()
    {
        var written = Sample();
        var (_, json) = await new RaeFileExporter().ExportMeasurementsToJsonString([written], new RaeJsonExportOptions { Language = "en-US" });

        var file = JObject.Parse(json!);

        Assert.Equal("MeasurementComponentMetaTuple[]", (string?)file[nameof(RaeJsonFile.Format)]);
        Assert.Equal("json", (string?)file[nameof(RaeJsonFile.DataContainer)]);
        Assert.Equal(Json(written), Assert.Single(file[nameof(RaeJsonFile.Data)]!).ToString(Formatting.None));
    }

    [Fact]
    public async Task A_file_without_the_rae_header_is_refused()
    {
        await Assert.ThrowsAsync<IOException>(() => new RaeFileImporter().ImportMeasurementsFromByteArray("XYZ\u0001CBOR"u8.ToArray()));
    }
}
