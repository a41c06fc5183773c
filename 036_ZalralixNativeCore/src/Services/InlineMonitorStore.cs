/*
 * Keeps presets, runs and table views in one JSON file in the vault folder, and loads the whole
 * file for every read and every change. Reads go through Read and writes through Change, and both
 * hold the same one-permit semaphore, so within one instance a change's load, edit and write never
 * interleave with another call. Saves drop any entry with the same key and append the new one at
 * the end; deletes remove every match.
 */
using System.Text.Json;
using Zalralix.Services.InlineMonitor;

namespace Zalralix.NativeCore.Services;

/// <summary>The inline monitor's presets, runs and table views, kept as one JSON file in the vault folder.</summary>
public class InlineMonitorStore : IInlineMonitorStore
{
    private readonly IDbProvider dbProvider;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public InlineMonitorStore(IDbProvider dbProvider) => this.dbProvider = dbProvider;

    private string FilePath => Path.Combine(dbProvider.VaultPath, "inline-monitor.json");

    public async Task<IReadOnlyList<InlineMonitorPreset>> GetPresets() => (await Read()).Presets;

    public Task SavePreset(InlineMonitorPreset preset) =>
        Change(data => data.Presets = [.. data.Presets.Where(p => p.Id != preset.Id), preset]);

    public Task DeletePreset(string presetId) => Change(data => data.Presets.RemoveAll(p => p.Id == presetId));

    public async Task<IReadOnlyList<InlineRunRecord>> GetRuns() => (await Read()).Runs;

    public Task SaveRun(InlineRunRecord run) => Change(data => data.Runs = [.. data.Runs.Where(r => r.RunId != run.RunId), run]);

    public Task RemoveRun(string runId) => Change(data => data.Runs.RemoveAll(r => r.RunId == runId));

    public async Task<InlineTableView?> GetTableView(string bundleId) => (await Read()).Views.FirstOrDefault(v => v.BundleId == bundleId);

    public Task SaveTableView(InlineTableView view) =>
        Change(data => data.Views = [.. data.Views.Where(v => v.BundleId != view.BundleId), view]);

    private async Task<Data> Read()
    {
        await _lock.WaitAsync();
        try { return await Load(); }
        finally { _lock.Release(); }
    }

    private async Task<Data> Load()
    {
        await dbProvider.WaitForInitialization();
        // Load first waits for the provider's initialization. A missing file, or JSON that
        // deserializes to null, gives empty lists.
        return File.Exists(FilePath) ? JsonSerializer.Deserialize<Data>(await File.ReadAllTextAsync(FilePath)) ?? new() : new();
    }

    private async Task Change(Action<Data> change)
    {
        await _lock.WaitAsync();
        try
        {
            var data = await Load();
            change(data);
            // The new content is written to a .tmp file first and then moved over the old file
            // with overwrite on, so the JSON file is replaced by the move rather than rewritten in
            // place.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(data));
            File.Move(temporary, FilePath, true);
        }
        finally { _lock.Release(); }
    }

    private sealed class Data
    {
        public List<InlineMonitorPreset> Presets { get; set; } = [];
        public List<InlineRunRecord> Runs { get; set; } = [];
        public List<InlineTableView> Views { get; set; } = [];
    }
}
