/*
 * Keeps track of which vault the app has open: it lists the active and recently used vaults,
 * switches between them, and creates or imports new ones. A switch cancels storage analysis,
 * resets prediction and topography, closes all windows and then asks the provider to swap vaults.
 * Whatever the outcome, it then resets six services and reopens Home. Creating and importing build
 * a folder, run the same switch, and then compare the provider's path with that folder, because a
 * failed switch is logged rather than thrown. Moving, exporting and changing the password pass
 * straight to the provider.
 */
using CorUI;
using CorUI.Services.Window;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Native database administration. Before switching, running analysis is cancelled
/// and open windows are closed.
/// </summary>
public class DatabaseSwitchService : IDatabaseSwitchService
{
    /// <summary>
    /// The provider owns the open vault; the other services are only reset around a switch.
    /// </summary>
    private readonly IDbProvider dbProvider;
    private readonly IStorageAnalysisService storageAnalysisService;
    private readonly IPredictionService predictionService;
    private readonly ITopographyAnalysisService topographyAnalysisService;
    private readonly IFormulaService formulaService;
    private readonly IFormulaContextService formulaContextService;
    private readonly IComparisonService comparisonService;
    private readonly ITableConfigurationService tableConfigurationService;
    private readonly IWindowService windowService;

    public DatabaseSwitchService(
        IDbProvider dbProvider,
        IStorageAnalysisService storageAnalysisService,
        IPredictionService predictionService,
        ITopographyAnalysisService topographyAnalysisService,
        IFormulaService formulaService,
        IFormulaContextService formulaContextService,
        IComparisonService comparisonService,
        ITableConfigurationService tableConfigurationService,
        IWindowService windowService)
    {
        this.dbProvider = dbProvider;
        this.storageAnalysisService = storageAnalysisService;
        this.predictionService = predictionService;
        this.topographyAnalysisService = topographyAnalysisService;
        this.formulaService = formulaService;
        this.formulaContextService = formulaContextService;
        this.comparisonService = comparisonService;
        this.tableConfigurationService = tableConfigurationService;
        this.windowService = windowService;
    }

    public bool IsAvailable => true;

    public async Task<IReadOnlyList<DatabaseInfo>> GetKnownDatabases()
    {
        // Wait until a switch that is still in flight has finished.
        await dbProvider.WaitForInitialization();

        // The active vault is always the first entry.
        var databases = new List<DatabaseInfo>
        {
            await GetActiveDatabase()
        };
        // Recent entries are skipped if they point at the active vault, which is already listed,
        // or if their folder no longer exists.
        foreach (var recent in DatabaseSettingsStore.Load().RecentDatabases)
        {
            if (DatabaseSettingsStore.PathsEqual(recent.Path, dbProvider.VaultPath) ||
                !Directory.Exists(recent.Path))
                continue;

            var manifest = VaultManifest.Load(recent.Path);
            // The manifest name wins over the stored name. A vault without a readable manifest is
            // listed as unencrypted.
            databases.Add(new DatabaseInfo(recent.Path, manifest?.Name ?? recent.Name, recent.LastOpened, IsActive: false, IsEncrypted: manifest?.IsEncrypted ?? false));
        }

        return databases;
    }

    public async Task<DatabaseInfo> GetActiveDatabase()
    {
        // Wait until a switch that is still in flight has finished.
        await dbProvider.WaitForInitialization();

        var manifest = VaultManifest.Load(dbProvider.VaultPath);
        // The active vault reports the current UTC time as its last-opened time because it is open
        // now.
        return new DatabaseInfo(
            dbProvider.VaultPath,
            manifest?.Name ?? Path.GetFileName(dbProvider.VaultPath),
            DateTime.UtcNow,
            IsActive: true,
            IsEncrypted: dbProvider.IsEncrypted);
    }

    /// <summary>
    /// The returned task finishes only after Home has been opened. Exceptions from the provider
    /// never reach the caller, so callers must check the provider's path afterwards.
    /// </summary>
    public Task SwitchToDatabase(string vaultPath) => Task.Run(async () =>
    {
        // Cancel running jobs and close the windows before swapping the database.
        storageAnalysisService.CancelAnalysis();
        predictionService.Reset();
        topographyAnalysisService.Reset();
        await windowService.CloseAllWindows();

        try
        {
            // A cancelled switch is ignored without logging, while any other exception is logged.
            await dbProvider.SwitchTo(vaultPath);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The previous vault was restored; the switch failed.
            RLog.Error(ex, "Switching to database {Path} failed - the previous database was restored", vaultPath);
        }
        finally
        {
            // Services cache database contents - drop every cache before reopening windows.
            formulaService.Reset();
            formulaContextService.Reset();
            comparisonService.Reset();
            predictionService.Reset();
            topographyAnalysisService.Reset();
            tableConfigurationService.Reset();

            // Home is reopened even after a failed switch, because every window was closed
            // earlier.
            await CorWindow.Open<Home>();
        }
    });

    public async Task CreateDatabase(string parentFolder, string name)
    {
        // An invalid name falls back to a safe folder name, but the manifest keeps the name as
        // typed, so the displayed name can differ from the folder name.
        var folder = Path.Combine(Path.GetFullPath(parentFolder), SanitizeFolderName(name));
        // An existing empty folder is reused; a non-empty one is rejected.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException($"The folder {folder} already exists and is not empty.");

        Directory.CreateDirectory(folder);
        new VaultManifest { Name = name, CreatedAt = DateTime.UtcNow }.Save(folder);
        await SwitchToDatabase(folder);
        // This comparison is the only way a failed switch shows up here.
        if (!DatabaseSettingsStore.PathsEqual(dbProvider.VaultPath, folder))
            throw new IOException($"The database at {folder} could not be opened.");
    }

    public async Task ImportFromZip(string zipPath, string parentFolder)
    {
        // The folder is named after the archive, so "backup.zip" becomes the folder "backup".
        var folder = Path.Combine(Path.GetFullPath(parentFolder), SanitizeFolderName(Path.GetFileNameWithoutExtension(zipPath)));
        // Unlike creation, any existing folder is rejected, even an empty one.
        if (Directory.Exists(folder))
            throw new IOException($"The folder {folder} already exists.");

        await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, folder));

        // The presence of this file is the only check that the archive holds a database. If it is
        // missing, the extracted folder is removed, and a failed delete is ignored so the caller
        // sees the data error.
        if (!File.Exists(Path.Combine(folder, "local-measurements.db")))
        {
            try { Directory.Delete(folder, recursive: true); } catch { }
            throw new InvalidDataException("The archive does not contain an Zalralix database.");
        }

        await SwitchToDatabase(folder);
        if (!DatabaseSettingsStore.PathsEqual(dbProvider.VaultPath, folder))
            throw new IOException($"The database at {folder} could not be opened.");
    }

    /// <summary>
    /// The provider's default MoveTo and ExportTo throw NotSupportedException unless the provider
    /// overrides them.
    /// </summary>
    public async Task MoveDatabase(string targetFolder, IProgress<double> progress = null)
        => await dbProvider.MoveTo(targetFolder, progress);

    public async Task ExportDatabase(string targetPath, bool asZip, IProgress<double> progress = null, CancellationToken cancellationToken = default)
        => await dbProvider.ExportTo(targetPath, asZip, progress, cancellationToken);

    public async Task ChangePassword(string newPassword, IProgress<double> progress = null)
        => await dbProvider.ChangePassword(newPassword, progress);

    private static string SanitizeFolderName(string name)
    {
        // Invalid characters split the name and the pieces are joined with underscores, so "a/b"
        // becomes "a_b". A name made only of invalid characters, such as "//", leaves nothing and
        // becomes "Database".
        var cleaned = string.Join("_", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        return string.IsNullOrEmpty(cleaned) ? "Database" : cleaned;
    }
}
