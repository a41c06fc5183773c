/*
 * Keeps presets, run records and table views in two lists and a dictionary that share the single
 * lock `_gate`. Every read and write takes that lock and returns an already completed Task. Reads
 * hand out `ToArray` copies, so callers never enumerate the live lists.
 */
namespace Zalralix.Services.InlineMonitor;

/// <summary>Holds saved settings, table views and the runs of one session in memory. Nothing survives closing the application.</summary>
public sealed class InMemoryInlineMonitorStore : IInlineMonitorStore
{
	#region Fields

	private readonly Lock _gate = new();
	private readonly List<InlineMonitorPreset> _presets = new();
	private readonly List<InlineRunRecord> _runs = new();
	private readonly Dictionary<string, InlineTableView> _tableViews = new();

	#endregion

	#region Methods

	public Task<IReadOnlyList<InlineMonitorPreset>> GetPresets()
	{
		lock (_gate)
		{
			return Task.FromResult<IReadOnlyList<InlineMonitorPreset>>(_presets.ToArray());
		}
	}

	public Task SavePreset(InlineMonitorPreset preset)
	{
		lock (_gate)
		{
			// Removing every entry with the same Id before adding keeps at most one preset per Id.
			// A re-saved preset moves to the end of the list.
			_presets.RemoveAll(entry => entry.Id == preset.Id);
			_presets.Add(preset);
		}

		return Task.CompletedTask;
	}

	public Task DeletePreset(string presetId)
	{
		lock (_gate)
		{
			_presets.RemoveAll(entry => entry.Id == presetId);
		}

		return Task.CompletedTask;
	}

	public Task<IReadOnlyList<InlineRunRecord>> GetRuns()
	{
		lock (_gate)
		{
			return Task.FromResult<IReadOnlyList<InlineRunRecord>>(_runs.ToArray());
		}
	}

	public Task SaveRun(InlineRunRecord run)
	{
		lock (_gate)
		{
			// Runs follow the same rule, keyed by RunId: at most one record each, and the latest
			// save comes last.
			_runs.RemoveAll(entry => entry.RunId == run.RunId);
			_runs.Add(run);
		}

		return Task.CompletedTask;
	}

	public Task RemoveRun(string runId)
	{
		lock (_gate)
		{
			_runs.RemoveAll(entry => entry.RunId == runId);
		}

		return Task.CompletedTask;
	}

	public Task<InlineTableView?> GetTableView(string bundleId)
	{
		lock (_gate)
		{
			// When the bundle has no saved view, `GetValueOrDefault` yields null.
			return Task.FromResult(_tableViews.GetValueOrDefault(bundleId));
		}
	}

	public Task SaveTableView(InlineTableView view)
	{
		lock (_gate)
		{
			// The indexer overwrites, so each bundle id keeps only its latest view.
			_tableViews[view.BundleId] = view;
		}

		return Task.CompletedTask;
	}

	#endregion
}
