using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>The light-source library kept as a JSON file in the vault folder.
/// <see cref="Store"/> does not return until the file is intact on disk. A file that exists but cannot be read is an
/// error: loading one as empty would let the next store overwrite the library, so store keeps refusing until the
/// file reads again.</summary>
public class LightSourceLibrary : LightSourceLibraryBase
{
    private readonly IDbProvider dbProvider;
    private readonly SemaphoreSlim _lock;
    /// <summary>
    /// Set when the file exists but failed to load; Store refuses while it is set, and only a later
    /// successful Load clears it.
    /// </summary>
    private bool _unreadable;

    public LightSourceLibrary(IDbProvider dbProvider)
    {
        this.dbProvider = dbProvider;
        // One permit serializes Load and Store, so a read never sees a half-moved file and two
        // stores never race on the same temporary file.
        _lock = new SemaphoreSlim(1, 1);
    }

    private string FilePath => Path.Combine(dbProvider.VaultPath, "light-sources.json");

    static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { WriteIndented = true };

    protected override async Task<List<LightSource>> Load()
    {
        await _lock.WaitAsync();
        try
        {
            await dbProvider.WaitForInitialization();
            if (File.Exists(FilePath))
            {
                var content = await File.ReadAllTextAsync(FilePath);
                var data = JsonSerializer.Deserialize<List<LightSource>>(content);
                _unreadable = false;
                return data ?? new List<LightSource>();
            }

            // A missing file is a legitimately empty library, not an unreadable one, so storing
            // may create it.
            _unreadable = false;
            return new List<LightSource>();
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error loading the light source library, starting with none");
            // Checked again here because the failure may have come before the read; only an
            // existing file blocks later stores.
            _unreadable = File.Exists(FilePath);
            return new List<LightSource>();
        }
        finally
        {
            _lock.Release();
        }
    }

    protected override async Task Store(List<LightSource> sources)
    {
        await _lock.WaitAsync();
        try
        {
            if (_unreadable)
                throw new IOException("The light sources in " + FilePath + " could not be read; the file is not overwritten.");

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

            // Write a temporary file, then MOVE it in: a crash can leave the old file or the new one, never half of
            // one.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(sources, SerializerOptions));
            // Overwrite is required because the library file normally already exists; the move
            // replaces it in one step.
            File.Move(temporary, FilePath, true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
