namespace Zalralix.Services.InlineMonitor;

/// <summary>Where the inline monitor keeps its presets, its runs and the view of each inline table.</summary>
public interface IInlineMonitorStore
{
	Task<IReadOnlyList<InlineMonitorPreset>> GetPresets();

	Task SavePreset(InlineMonitorPreset preset);

	Task DeletePreset(string presetId);

	Task<IReadOnlyList<InlineRunRecord>> GetRuns();

	Task SaveRun(InlineRunRecord run);

	Task RemoveRun(string runId);

	Task<InlineTableView?> GetTableView(string bundleId);

	Task SaveTableView(InlineTableView view);
}

/// <summary>How a value stands against its limits.</summary>
public enum InlineSeverity
{
	Neutral,
	Ok,
	Warning,
	Error
}
