/*
 * Stores per-vault table settings as indented JSON files in the vault folder: per-bundle table
 * configurations, hidden column ids, disabled extension ids and extension defaults. Configurations
 * and hidden columns are loaded once into memory and written through on save. The extension lists
 * are read from and written to disk on every call through Read and Write. All file access goes
 * through one semaphore, and errors are logged and turn into empty or default results instead of
 * exceptions. On first load, the first two files may be copied from a legacy application
 * configuration folder. Reset drops the caches so the next call reads the files again.
 */
using System.Text.Json;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services;

public class TableConfigurationService(IDbProvider? dbProvider) : ITableConfigurationService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private IDbProvider? _dbProvider = dbProvider;
    /// <summary>
    /// One non-reentrant lock guards both caches and every file read and write. LoadConfigurations
    /// and LoadHiddenColumnIds expect the caller to hold it already and must not take it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null means not loaded yet; after the first load attempt it stays non-null until Reset.
    /// </summary>
    private Dictionary<string, DataTableConfiguration>? _configurations;
    private List<string>? _hiddenColumnIds;

    /// <summary>
    /// Follows the provider's current VaultPath on each access, while the caches do not, which is
    /// why Reset exists.
    /// </summary>
    private string FilePath => Path.Combine(_dbProvider!.VaultPath, "table-configurations.json");

    private string HiddenColumnsFilePath => Path.Combine(_dbProvider!.VaultPath, "hidden-columns.json");

    public void Reset()
    {
        _configurations = null;
        _hiddenColumnIds = null;
    }

    public async Task<DataTableConfiguration?> GetConfiguration(string bundleId)
    {
        await _lock.WaitAsync();
        try
        {
            var configurations = await LoadConfigurations();
            // Returns null for a bundle that has no saved configuration.
            return configurations.GetValueOrDefault(bundleId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveConfiguration(string bundleId, DataTableConfiguration configuration)
    {
        await _lock.WaitAsync();
        try
        {
            var configurations = await LoadConfigurations();
            // The cache is updated before the write, and the whole dictionary is rewritten on
            // every save rather than only the changed bundle.
            configurations[bundleId] = configuration;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(configurations, SerializerOptions);
            await File.WriteAllTextAsync(FilePath, json);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error saving table configuration");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<List<string>> GetHiddenColumnIds()
    {
        await _lock.WaitAsync();
        try
        {
            // Returns a copy, so callers who change the list do not change the cache.
            return [.. await LoadHiddenColumnIds()];
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveHiddenColumnIds(List<string> hiddenColumnIds)
    {
        await _lock.WaitAsync();
        try
        {
            // Copies the caller's list, so later changes to it do not reach the cache or the next
            // save.
            _hiddenColumnIds = [.. hiddenColumnIds];

            Directory.CreateDirectory(Path.GetDirectoryName(HiddenColumnsFilePath)!);
            var json = JsonSerializer.Serialize(_hiddenColumnIds, SerializerOptions);
            await File.WriteAllTextAsync(HiddenColumnsFilePath, json);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error saving hidden columns");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Copies a legacy layout file from the application configuration folder into the default vault
    /// being loaded, once. Only the default vault has a legacy ancestor, and a vault with its
    /// own file is never overwritten.
    /// </summary>
    private async Task MigrateLegacyFile(string vaultFilePath, string fileName)
    {
        var legacyPath = Path.Combine(Constants.ApplicationConfigPath, fileName);

        // Copies only when all three hold: the vault has no file of its own, a legacy file exists,
        // and this vault is the default one.
        if (File.Exists(vaultFilePath) || !File.Exists(legacyPath)
                                       || !DatabaseSettingsStore.PathsEqual(_dbProvider!.VaultPath,
                                           DbProvider.DefaultVaultPath))
            return;

        try
        {
            File.Copy(legacyPath, vaultFilePath);
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Could not migrate legacy layout file {Path} into the vault", legacyPath);
        }

        await Task.CompletedTask;
    }

    private async Task<List<string>> LoadHiddenColumnIds()
    {
        // Once cached, the list is returned without waiting for initialization or touching the
        // disk.
        if (_hiddenColumnIds != null)
        {
            return _hiddenColumnIds;
        }

        try
        {
            // The path resolves the active vault, so the vault must be loaded before it's read.
            await _dbProvider!.WaitForInitialization();
            await MigrateLegacyFile(HiddenColumnsFilePath, "hidden-columns.json");

            if (File.Exists(HiddenColumnsFilePath))
            {
                var json = await File.ReadAllTextAsync(HiddenColumnsFilePath);
                // A JSON literal null deserializes to null, which the fallback below turns into an
                // empty list.
                _hiddenColumnIds = JsonSerializer.Deserialize<List<string>>(json);
            }
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error loading hidden columns, starting with an empty set");
        }

        // After a failed or empty load, an empty list is cached, so the file is not read again
        // until Reset.
        return _hiddenColumnIds ??= [];
    }

    private string DisabledExtensionsFilePath => Path.Combine(_dbProvider!.VaultPath, "disabled-extensions.json");

    private string ExtensionDefaultsFilePath => Path.Combine(_dbProvider!.VaultPath, "extension-defaults.json");

    /// <summary>
    /// A missing file, an unreadable file or a null document all come back as an empty list.
    /// </summary>
    public async Task<List<string>> GetDisabledExtensionIds() => await Read<List<string>>(DisabledExtensionsFilePath) ?? [];

    public Task SaveDisabledExtensionIds(List<string> extensionIds) => Write(DisabledExtensionsFilePath, extensionIds);

    public async Task<Dictionary<string, string>> GetExtensionDefaults() => await Read<Dictionary<string, string>>(ExtensionDefaultsFilePath) ?? [];

    public Task SaveExtensionDefaults(Dictionary<string, string> defaults) => Write(ExtensionDefaultsFilePath, defaults);

    /// <summary>A missing or unreadable file reads as nothing stored.</summary>
    private async Task<T?> Read<T>(string path)
    {
        await _lock.WaitAsync();
        try
        {
            await _dbProvider!.WaitForInitialization();
            // A missing file gives default, which is null for these reference types.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path)) : default;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error loading {Path}", path);
            return default;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task Write<T>(string path, T value)
    {
        await _lock.WaitAsync();
        try
        {
            // Creates the vault folder if needed, and the file is replaced whole with the
            // serialized value.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, SerializerOptions));
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error saving {Path}", path);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<Dictionary<string, DataTableConfiguration>> LoadConfigurations()
    {
        if (_configurations != null)
        {
            return _configurations;
        }

        try
        {
            await _dbProvider!.WaitForInitialization();
            await MigrateLegacyFile(FilePath, "table-configurations.json");

            if (File.Exists(FilePath))
            {
                var json = await File.ReadAllTextAsync(FilePath);
                _configurations = JsonSerializer.Deserialize<Dictionary<string, DataTableConfiguration>>(json);
            }
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error loading table configurations, starting with an empty set");
        }

        // As with hidden columns, a failed or null load caches an empty dictionary until Reset.
        return _configurations ?? (_configurations = []);
    }


}
