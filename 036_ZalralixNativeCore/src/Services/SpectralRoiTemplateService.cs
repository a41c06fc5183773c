/*
 * Keeps region templates, the import region choice, the reflectance scale and the grid settings in
 * one JSON file, roi-templates.json, in the vault's folder. Every getter rereads the whole file
 * under a semaphore and gets defaults on any error. Every setter goes through Change, which
 * rereads under the same lock, applies the edit, writes a temporary file and moves it over the
 * original. ApplyImportOptions and each successful Change copy the stored import, templates and
 * scale into the static SpectralImageImport.Options.
 */
using System.Text.Json;
using Zalralix.Services;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Persists the region templates, the import regions, the reflectance scale
/// and the grid settings in a JSON file in the vault's folder.
/// </summary>
public class SpectralRoiTemplateService : ISpectralRoiTemplateService
{
    /// <summary>
    /// VaultPath and WaitForInitialization come from here; the file's location follows the vault.
    /// </summary>
    private IDbProvider dbProvider;
    /// <summary>
    /// Guards both reads and read-modify-write cycles, so two changes cannot overwrite each other's
    /// edits.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Indented output keeps the file readable when edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// The whole file's shape; each property keeps its default when the JSON lacks it.
    /// </summary>
    private sealed class Store
    {
        public List<RoiTemplate> Templates { get; set; } = [];
        public SpectralImportRegions Import { get; set; } = new("whole", null);
        public GridSettings Grid { get; set; } = new();

        /// <summary>
        /// The scale is written as its enum name instead of a number.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ReflectanceScale>))]
        public ReflectanceScale ReflectanceScale { get; set; }
    }

    public SpectralRoiTemplateService(IDbProvider dbProvider)
    {
        this.dbProvider = dbProvider;
    }

    private string FilePath => Path.Combine(dbProvider.VaultPath, "roi-templates.json");

    public async Task<IReadOnlyList<RoiTemplate>> GetTemplates() => (await Read()).Templates;

    public Task SaveTemplate(RoiTemplate template) => Change(store =>
    {
        // Any template with the same name, compared exactly, is replaced; the new one goes to the
        // end, so re-saving a template moves it last.
        store.Templates.RemoveAll(entry => entry.Name == template.Name);
        store.Templates.Add(template);
    });

    /// <summary>
    /// The file is rewritten even when no template has that name.
    /// </summary>
    public Task DeleteTemplate(string name) => Change(store => store.Templates.RemoveAll(entry => entry.Name == name));

    public async Task<SpectralImportRegions> GetImportRegions() => (await Read()).Import;

    public Task SetImportRegions(SpectralImportRegions regions) => Change(store => store.Import = regions);

    public async Task<ReflectanceScale> GetReflectanceScale() => (await Read()).ReflectanceScale;

    public Task SetReflectanceScale(ReflectanceScale scale) => Change(store => store.ReflectanceScale = scale);

    public async Task<GridSettings> GetGridSettings() => (await Read()).Grid;

    public Task SetGridSettings(GridSettings settings) => Change(store => store.Grid = settings);

    public async Task ApplyImportOptions()
    {
        var store = await Read();
        SpectralImageImport.Options = SpectralImportChoice.Options(store.Import, store.Templates, store.ReflectanceScale);
    }

    private async Task<Store> Read()
    {
        await _lock.WaitAsync();
        try
        {
            // Any failure, corrupt JSON included, is logged and gives empty defaults, so readers
            // never throw but may see defaults while the file still exists.
            return await ReadLocked();
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error loading ROI templates, starting with none");
            return new();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<Store> ReadLocked()
    {
        await dbProvider.WaitForInitialization();
        // A file holding the JSON literal null also yields defaults.
        return File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Store>(await File.ReadAllTextAsync(FilePath)) ?? new()
            : new();
    }

    /// <summary>
    /// Applies a change and writes the file atomically, so nothing reading it, this session's
    /// import options or the next start, ever sees it half written.
    /// </summary>
    private async Task Change(Action<Store> change)
    {
        await _lock.WaitAsync();
        Store store;
        try
        {
            // A file that cannot be read is left alone; writing now would
            // replace its contents with this change alone.
            try
            {
                store = await ReadLocked();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                RLog.Error(ex, "ROI templates could not be read; nothing was changed");
                throw new UserMessageException(ex, "The region templates could not be read, so nothing was changed: {0}", ex.Message);
            }
            // The edit is applied to a store read inside this same lock, so it builds on every
            // earlier change.
            change(store);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written to a sibling file, then moved over the original with overwrite.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(store, SerializerOptions));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is not UserMessageException)
        {
            RLog.Error(ex, "Error saving ROI templates");
            throw new UserMessageException(ex, "The region templates could not be saved: {0}", ex.Message);
        }
        finally
        {
            _lock.Release();
        }

        // Runs after the lock is released, and only when the write succeeded, so the import
        // options match what is on disk.
        SpectralImageImport.Options = SpectralImportChoice.Options(store.Import, store.Templates, store.ReflectanceScale);
    }
}
