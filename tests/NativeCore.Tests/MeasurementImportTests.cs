/*
 * Runs the measurement service against a real vault database in a temporary configuration folder,
 * importing small csv files and reading them back. Each test builds a DbProvider, a schema service
 * and a MeasurementService whose file picker and schema lookup return nothing, and calls
 * Initialize before any import. An import goes through DescribeImport and then ImportPath with the
 * recommended importer id. The tests then check bundles, counts and row values, the migration of a
 * legacy project string, that a failing recipe leaves activations in place, and how list values
 * are matched to array metrics. Two tests reach private methods through reflection.
 */
using System.Reflection;
using CorUI.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Schema;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Services;
using Zalralix.Services;
using Zalralix.Services.ImageLab;

namespace NativeCore.Tests;

/// <summary>A plain table imported into the vault database and listed back.</summary>
public sealed class MeasurementImportTests : IDisposable
{
    /// <summary>
    /// The folder is handed to Constants before any service is built, so the database lands inside
    /// it and is removed with it in Dispose.
    /// </summary>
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
        // Initialize has to run before any import or query.
        await measurements.Initialize();

        var file = Path.Combine(_config, "panels.csv");
        // Two data rows under a header of three columns: one text column and two numeric columns
        // with decimals.
        await File.WriteAllTextAsync(file, "Sample,Gloss 60,Haze\nA,91.5,12.25\nB,88,9.5\n");

        // DescribeImport picks an importer and says whether the file can be imported; its
        // recommended id is passed on to ImportPath.
        var description = await measurements.DescribeImport(file);
        Assert.True(description.CanImport);
        // The last argument is a callback that the test ignores.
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
        // Numbers may come back as another numeric type, so they are converted to double before
        // comparing while text stays text; 88 is compared as 88.0.
        Assert.Equal(["A", 91.5, 12.25], rows[0].Data.Select(data => data.Value is string text ? text : (object)Convert.ToDouble(data.Value)));
        Assert.Equal(["B", 88.0, 9.5], rows[1].Data.Select(data => data.Value is string text ? text : (object)Convert.ToDouble(data.Value)));
    }

    [Fact]
    public async Task A_csv_file_for_a_missing_bundle_becomes_a_new_bundle()
    {
        // A fresh ObjectId names a bundle that does not exist yet, and the import creates it under
        // that id.
        var (_, measurements, bundleId) = await ImportOneRow(LiteDB.ObjectId.NewObjectId().ToString());

        var bundle = Assert.Single(await measurements.GetMeasurementBundles());
        Assert.Equal(bundleId, bundle.Identifier);
        Assert.Equal(1, await measurements.GetMeasurementCount(bundle));
    }

    [Fact]
    public async Task A_legacy_project_name_becomes_a_text_field_of_its_bundle()
    {
        var (db, _, bundleId) = await ImportOneRow();

        // A measurement filed before categories: its project is only the legacy text.
        var added = await db.MeasurementsDb.AddMeasurement(db.VaultId, new MeasurementComponent { Type = MeasurementTypes.Single }, new MeasurementMeta { Project = "Lot 7" });
        // The compact row ties the measurement to the imported bundle, which is how the migration
        // finds the bundle whose meta receives the field.
        await db.MeasurementsDb.AddCompactMeasurement(db.VaultId, new CompactMeasurement { Identifier = added.Meta.MeasurementIdentifier, MeasurementBundleId = bundleId });
        // MigrateLegacyStrings is private, so reflection invokes it for the vault and the test
        // awaits its Task<int>.
        var migrate = typeof(CategoryMigrationService).GetMethod("MigrateLegacyStrings", BindingFlags.Instance | BindingFlags.NonPublic)!;
        await (Task<int>)migrate.Invoke(new CategoryMigrationService(db.MeasurementsDb, db.CategoryDb), [db.VaultId])!;

        var bundle = await db.MeasurementsDb.GetMeasurementBundle(db.VaultId, bundleId);
        // The meta field key of the system project category, which the migration uses for its
        // field.
        var project = CategoryFields.MetaFieldKey(new CategoryDefinition { Identifier = CategoryDefinition.ProjectId, IsSystem = true });
        // Exactly one meta field of the bundle carries that key, and it is typed as text.
        Assert.Equal(DataTypes.String, Assert.Single(bundle!.Meta, metric => metric.MetricId == project).DataType);
    }

    [Fact]
    public async Task A_failed_recipe_compile_keeps_the_earlier_activation()
    {
        var (db, measurements, bundleId) = await ImportOneRow();
        // This activation, stored beforehand, is what must survive the failed apply.
        await db.ImageRecipeDb.AddActivation(db.VaultId, new ImageRecipeActivation { BundleId = bundleId, RecipeId = "recipe" });

        var analysis = new ImageRecipeAnalysisService(db, measurements, new ImageLabStepRegistry(), new ImageLabPipelineRunner());
        // No registered step has this type id, so compiling the recipe throws.
        var recipe = new ImageRecipe { Identifier = "recipe", Steps = [new ImageRecipeStep { TypeId = "no-such-step" }] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => analysis.ApplyToBundle(recipe, bundleId, new ImageLabSource("image", "Image", false)));

        Assert.Single(await analysis.GetActivations(bundleId));
    }

    [Fact]
    public void A_list_value_fills_only_its_own_array_elements()
    {
        // One array component holding two values, under the source id SPECTRUM.
        var spectrum = new MeasurementComponent { Type = MeasurementTypes.Array, SourceIdentifier = "SPECTRUM", Data = new SingleMeasurementData { Value = new List<double> { 1.5, 2.5 } } };
        var names = new Dictionary<string, string> { ["en-US"] = "" };
        // The schema has one element metric under SPECTRUM and one under SPECTRUM_WAVELENGTHS;
        // only the first belongs to the component.
        var schema = new Schema.Schema("", "", [
            new Metric("SPECTRUM[0]", "color", names, DataTypes.Decimal, Parent: "SPECTRUM", ArrayLocation: 0),
            new Metric("SPECTRUM_WAVELENGTHS[0]", "color", names, DataTypes.Decimal, Parent: "SPECTRUM_WAVELENGTHS", ArrayLocation: 0)]);
        var row = new CompactMeasurement();

        // The private static method walks the components into the row, given a set of ids and the
        // schema.
        typeof(MeasurementService).GetMethod("ProcessComponentsRecursively", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new List<MeasurementComponent> { spectrum }, row, new HashSet<string>(), schema]);

        // The row gets the whole SPECTRUM plus SPECTRUM[0]. The wavelengths element stays out
        // although it also sits at array location 0, and no element is added for the second value,
        // which has no metric in the schema.
        Assert.Equal(["SPECTRUM", "SPECTRUM[0]"], row.Data.Select(data => data.MetricId));
    }

    /// <summary>A vault holding one bundle imported from a one-row csv file, into the given bundle id when there is one.</summary>
    private async Task<(DbProvider Db, MeasurementService Measurements, string BundleId)> ImportOneRow(string? existingBundleId = null)
    {
        // Same setup as the first test but with a one-row file; existingBundleId is passed through
        // to ImportPath, and with null a new bundle is created.
        var db = new DbProvider();
        var picker = new NoPicker();
        var measurements = new MeasurementService(picker, db, new SchemaService(db, new NoSchemaStore(), picker), new NoOpSchemaImportInteraction());
        await measurements.Initialize();
        var file = Path.Combine(_config, "panels.csv");
        await File.WriteAllTextAsync(file, "Sample,Gloss 60\nA,91.5\n");
        var bundleId = await measurements.ImportPath(file, (await measurements.DescribeImport(file)).RecommendedId, CancellationToken.None, _ => { }, existingBundleId);
        return (db, measurements, bundleId);
    }

    private sealed class NoPicker : IFilePickerService
    {
        /// <summary>
        /// Every pick returns no files and every save returns no path.
        /// </summary>
        public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerOptions? options = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([]);

        public Task<string?> SaveFileAsync(FileSaveOptions? options = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<string?>(null);
    }

    /// <summary>The online schema lookup, which finds nothing here.</summary>
    private sealed class NoSchemaStore : ISchemaStoreClient
    {
        /// <summary>
        /// Returns null for every hash.
        /// </summary>
        public Task<DeviceSchema?> TryFetchSchema(string hash, CancellationToken cancellationToken = default) =>
            Task.FromResult<DeviceSchema?>(null);
    }
}
