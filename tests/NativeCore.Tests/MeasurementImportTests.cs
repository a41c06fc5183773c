using CorUI.Services;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Services;
using Zalralix.Services;

namespace NativeCore.Tests;

/// <summary>A plain table imported into the vault database and listed back.</summary>
public sealed class MeasurementImportTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("vault-").FullName;

    public MeasurementImportTests() => Constants.ConfigureApplicationConfigPath(_config);

    public void Dispose() => Directory.Delete(_config, true);

    [Fact]
    public async Task A_csv_file_becomes_a_bundle_whose_rows_list_back()
    {
        var db = new DbProvider();
        var picker = new NoPicker();
        var schemas = new SchemaService(db, new NoSchemaStore(), picker);
        var measurements = new MeasurementService(picker, db, schemas, new NoOpSchemaImportInteraction());
        await measurements.Initialize();

        var file = Path.Combine(_config, "panels.csv");
        await File.WriteAllTextAsync(file, "Sample,Gloss 60,Haze\nA,91.5,12.25\nB,88,9.5\n");

        var description = await measurements.DescribeImport(file);
        Assert.True(description.CanImport);
        var bundleId = await measurements.ImportPath(file, description.RecommendedId, CancellationToken.None, _ => { });

        var bundle = Assert.Single(await measurements.GetMeasurementBundles());
        Assert.Equal(bundleId, bundle.Identifier);
        // The importer's id and the file's name reach the import each in its own place.
        Assert.Equal("panels.csv", bundle.Name);
        Assert.Equal(2, await measurements.GetMeasurementCount(bundle));
        var rows = new List<Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement>();
        await foreach (var row in measurements.GetSortedMeasurements(bundle, null))
            rows.Add(row);
        Assert.Equal(2, rows.Count);
        Assert.Equal(["A", 91.5, 12.25], rows[0].Data.Select(data => data.Value is string text ? text : (object)Convert.ToDouble(data.Value)));
        Assert.Equal(["B", 88.0, 9.5], rows[1].Data.Select(data => data.Value is string text ? text : (object)Convert.ToDouble(data.Value)));
    }

    [Fact]
    public async Task A_csv_file_for_a_missing_bundle_becomes_a_new_bundle()
    {
        var db = new DbProvider();
        var picker = new NoPicker();
        var measurements = new MeasurementService(picker, db, new SchemaService(db, new NoSchemaStore(), picker), new NoOpSchemaImportInteraction());
        await measurements.Initialize();

        var file = Path.Combine(_config, "panels.csv");
        await File.WriteAllTextAsync(file, "Sample,Gloss 60\nA,91.5\n");
        var description = await measurements.DescribeImport(file);
        var bundleId = await measurements.ImportPath(file, description.RecommendedId, CancellationToken.None, _ => { }, LiteDB.ObjectId.NewObjectId().ToString());

        var bundle = Assert.Single(await measurements.GetMeasurementBundles());
        Assert.Equal(bundleId, bundle.Identifier);
        Assert.Equal(1, await measurements.GetMeasurementCount(bundle));
    }

    private sealed class NoPicker : IFilePickerService
    {
        public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerOptions? options = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([]);

        public Task<string?> SaveFileAsync(FileSaveOptions? options = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<string?>(null);
    }

    /// <summary>The online schema lookup, which finds nothing here.</summary>
    private sealed class NoSchemaStore : ISchemaStoreClient
    {
        public Task<DeviceSchema?> TryFetchSchema(string hash, CancellationToken cancellationToken = default) =>
            Task.FromResult<DeviceSchema?>(null);
    }
}
