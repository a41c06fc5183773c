/*
 * Opens a LiteDB database file and a disk file store in a fresh temporary folder, creates one
 * vault, and runs the measurement service against them. Measurements with a PNG component store
 * their file bytes in the disk store, while bundles hold compact rows of meta and data fields. The
 * tests cover reading data back, searching and counting with filters, sorting and paging by a
 * column, and distinct list values. They also cover deletion with file cleanup and the refusal of
 * a file whose bytes no longer match its hash.
 */
using Database.Files.Disk;
using Database.Lite;
using Database.Lite.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Jalsavo.Vault.Database.Exceptions;
using LiteDB;

namespace Vault.Tests;

/// <summary>A vault opened the way the host opens it: a LiteDB file plus a disk file store.</summary>
public sealed class VaultStorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and shares no
    /// data with the others.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("vault-tests").FullName;
    private readonly DiskStorageService _files = new();
    private readonly LiteDB.Async.LiteDatabaseAsync _database;
    private readonly MeasurementsLiteDbService _db;
    private readonly string _vaultId;

    public VaultStorageTests()
    {
        // Connection=direct makes LiteDB open the file directly rather than in its shared mode.
        _database = LiteDbContext.Configure($"Filename={Path.Combine(_folder, "local-measurements.db")};Connection=direct");
        // The constructor cannot await, so it blocks on the async setup with Wait and Result; the
        // file store is connected before the service that is given it.
        _files.Connect(DiskStorageConfiguration.Configure(Path.Combine(_folder, "Files"))).Wait();
        _db = new MeasurementsLiteDbService(_database, _files);
        _db.Connect().Wait();
        // The created vault's identifier scopes every later call in these tests.
        _vaultId = _db.CreateVault(new Jalsavo.DataVault.Entities.Business.Vaults.Vault { Owner = "local", Name = "default" }).Result.Identifier!;
    }

    public void Dispose()
    {
        // The database is disposed first so its file is released before the folder is deleted.
        _database.Dispose();
        Directory.Delete(_folder, true);
    }

    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];

    /// <summary>
    /// Adds a composite measurement with one PNG file component, under the given source identifier
    /// and project.
    /// </summary>
    private Task<Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple> AddMeasurement(string source, string project) =>
        _db.AddMeasurement(_vaultId, new MeasurementComponent
        {
            Type = MeasurementTypes.Composite,
            Name = "Panel",
            SourceIdentifier = source,
            Components =
            [
                new MeasurementComponent { Type = MeasurementTypes.File, Name = "image", Data = new FileBinaryData { FileIdentifier = "", MimeType = "image/png", Filename = "a.png", BinaryData = Png } },
            ],
        }, new MeasurementMeta { Project = project });

    /// <summary>
    /// Adds a bundle named Book and looks up its identifier by that name. Each project then becomes
    /// a row whose gloss is 80.5 plus its index, so three projects give 80.5, 81.5 and 82.5.
    /// </summary>
    private async Task<string> AddBundleWithRows(params string[] projects)
    {
        var bundle = new MeasurementBundle { Name = "Book" };
        await _db.AddMeasurementBundle(_vaultId, bundle);
        var bundleId = (await _db.GetMeasurementBundles(_vaultId)).Single(b => b.Name == "Book").Identifier!;
        for (var i = 0; i < projects.Length; i++)
        {
            await _db.AddCompactMeasurement(_vaultId, new CompactMeasurement
            {
                Identifier = ObjectId.NewObjectId().ToString(),
                MeasurementBundleId = bundleId,
                Meta = [new CompactData("Meta_Project", projects[i])],
                Data = [new CompactData("gloss", 80.5 + i)],
            });
        }
        return bundleId;
    }

    [Fact]
    public async Task Stored_bundle_and_measurement_read_back_with_their_files()
    {
        var stored = await AddMeasurement("S-1", "A");
        var bundleId = await AddBundleWithRows("A");

        var component = await _db.GetMeasurement(_vaultId, stored.Meta.MeasurementIdentifier!, loadFiles: true);
        var file = Assert.IsType<FileBinaryData>(Assert.Single(component.Components!).Data);
        Assert.Equal(Png, file.BinaryData);
        Assert.Equal("S-1", (await _db.GetMeasurementMetaBySourceIdentifier(_vaultId, "S-1")).SourceIdentifier);

        var id = Assert.Single(await _db.GetCompactMeasurementIds(_vaultId, bundleId));
        var row = await _db.GetCompactMeasurement(_vaultId, bundleId, id);
        Assert.Equal(80.5, row!.GetDataFor("gloss"));
        Assert.Equal("A", row.GetMetaFor("Meta_Project"));

        // The same bytes are stored once on disk, and the store reports the second copy as not created.
        var (info, isCreated) = await _files.StoreFile(_vaultId, Png, "image/png");
        Assert.False(isCreated);
        Assert.Single(await _files.EnumerateFiles(_vaultId).ToListAsync());
        // Loading by the identifier the store returned gives back the bytes stored with the
        // measurement.
        Assert.Equal(Png, await _db.LoadFile(_vaultId, info.Identifier));
    }

    [Fact]
    public async Task Search_and_count_follow_meta_and_field_filters()
    {
        await AddMeasurement("S-1", "A");
        await AddMeasurement("S-2", "B");
        await AddMeasurement("S-3", "A");
        var bundleId = await AddBundleWithRows("A", "B", "A");

        // Of the three measurements, only S-1 and S-3 belong to project A.
        var found = await _db.SearchMeasurementsMeta(_vaultId, meta => meta.Project == "A", meta => meta.SourceIdentifier!, true, 0, 10);
        Assert.Equal(["S-1", "S-3"], found.Select(meta => meta.SourceIdentifier));
        Assert.Equal(2, await _db.GetMeasurementsMetaCount(_vaultId, meta => meta.Project == "A"));
        Assert.Equal(3, await _db.GetMeasurementsMetaCount(_vaultId, null));

        // Matches rows whose Meta_Project is one of the selected values, so the rows A, B, A give
        // two matches.
        var filter = new CompactFieldFilter("Meta_Project", "", false) { SelectedValues = ["A"] };
        Assert.Equal(2, await _db.GetCompactMeasurementCount(_vaultId, bundleId, [filter]));
        Assert.Equal(3, await _db.GetCompactMeasurementCount(_vaultId, bundleId));
        Assert.Equal(2, (await _db.GetCompactMeasurementIds(_vaultId, bundleId, [filter])).Count);

        // Unfiltered, from offset 0 and taking two rows, the rows come out as 82.5 then 81.5. The
        // filtered call keeps only the A rows, 80.5 and 82.5, and offset 1 leaves 82.5.
        var page = await _db.FindCompactMeasurementsForColumn(_vaultId, bundleId, "gloss", false, 0, 2).ToListAsync();
        Assert.Equal([82.5, 81.5], page.Select(row => row.GetDataFor("gloss")));
        var filtered = await _db.FindCompactMeasurementsForColumn(_vaultId, bundleId, "gloss", true, 1, 5, [filter]).ToListAsync();
        Assert.Equal([82.5], filtered.Select(row => row.GetDataFor("gloss")));
    }

    [Fact]
    public async Task Distinct_values_of_a_list_field_keep_each_list()
    {
        var bundleId = await AddBundleWithRows();
        foreach (var spectrum in new[] { new List<double> { 1, 2 }, new List<double> { 3, 4 }, new List<double> { 1, 2 } })
            await _db.AddCompactMeasurement(_vaultId, new CompactMeasurement
            {
                Identifier = ObjectId.NewObjectId().ToString(),
                MeasurementBundleId = bundleId,
                Data = [new CompactData("spectrum", spectrum)],
            });

        var distinct = await _db.GetDistinctCompactFieldValues(_vaultId, bundleId, "spectrum", 10);

        // The duplicate list [1, 2] is returned once, and each distinct value comes back as a
        // whole list rather than split into its numbers.
        Assert.Equal([[1.0, 2.0], [3.0, 4.0]], distinct.Values.Select(value => ((IEnumerable<object>)value!).Cast<double>().ToArray()));
    }

    [Fact]
    public async Task Deleting_removes_rows_metas_and_unreferenced_files()
    {
        var stored = await AddMeasurement("S-1", "A");
        var bundleId = await AddBundleWithRows("A", "B");
        // The one measurement's PNG is the only file in the store.
        var fileId = Assert.Single(await _files.EnumerateFiles(_vaultId).ToListAsync()).Identifier;

        await _db.DeleteMeasurement(_vaultId, stored.Meta.MeasurementIdentifier!);
        Assert.Equal(0, await _db.GetMeasurementsMetaCount(_vaultId, null));
        // Deleting the only measurement that references the file also removes the file from disk.
        Assert.Empty(await _files.EnumerateFiles(_vaultId).ToListAsync());
        await Assert.ThrowsAsync<VaultFileNotFoundException>(() => _files.LoadFile(_vaultId, fileId));

        Assert.True(await _db.DeleteMeasurementBundle(_vaultId, bundleId));
        Assert.Null(await _db.GetMeasurementBundle(_vaultId, bundleId));
        Assert.Equal(0, await _db.GetCompactMeasurementCount(_vaultId, bundleId));

        // Once everything is deleted, orphan cleanup finds nothing left to remove.
        Assert.True((await _db.CleanupOrphans(_vaultId)).IsEmpty);
    }

    [Fact]
    public async Task A_stored_file_that_no_longer_matches_its_hash_is_refused()
    {
        var (info, _) = await _files.StoreFile(_vaultId, Png, "image/png");
        // Finds the stored file on disk by its identifier and overwrites it with other bytes, so
        // its hash no longer matches.
        var path = Directory.EnumerateFiles(Path.Combine(_folder, "Files"), info.Identifier, SearchOption.AllDirectories).Single();
        await File.WriteAllBytesAsync(path, [1, 2, 3]);

        await Assert.ThrowsAsync<VaultFileCorruptException>(() => _files.LoadFile(_vaultId, info.Identifier, info.Hash));
    }
}
