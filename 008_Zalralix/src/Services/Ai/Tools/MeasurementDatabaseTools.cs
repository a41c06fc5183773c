using System.ComponentModel;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Ai.Tools;

/// <summary> Exposes the local measurement database beyond the table the user currently has open. </summary>
/// <remarks>
/// These tools read the database itself rather than asking the open window for its rows: the assistant may need a
/// bundle that is not on screen, or a view of it that ignores the window's search and filters. All reads
/// travel through <see cref="IMeasurementService"/>.
/// </remarks>
public sealed class MeasurementDatabaseTools : AiToolset
{
	/// <summary> Upper bound for one page of measurements, to keep a single tool result bounded. </summary>
	private const int MaxPageSize = 200;

	/// <summary> Measurements loaded per batch while computing whole-bundle statistics. </summary>
	private const int SummaryBatchSize = 500;

	/// <summary> Describes the shape of a <see cref="MeasurementTable"/> result. </summary>
	private const string TableFormat = "Result: { bundleId, total (measurements in the whole bundle), skip, columns (headers as 'Name [unit]'), rows }. Each row is { id, index (1-based position in the bundle), name, values }, where values[i] belongs to columns[i] and null means no value.";

	/// <summary>
	/// All database reads go through this service; the tools hold no state of their own.
	/// </summary>
	private IMeasurementService measurements;

	/// <summary> Initializes a new instance. </summary>
	/// <param name="measurements"> The measurement service wrapping the DataVault database. </param>
	public MeasurementDatabaseTools(IMeasurementService measurements)
	{
		this.measurements = measurements;
	}

	[AiTool("list_measurement_bundles", "List tables", AiToolAccess.Read)]
	[Description("Lists every measurement bundle (a table of measurements) stored in the local database. Use it to find a bundle id when the user refers to a table that is not open. Result: a list of { id, name, lastAccessed, metricCount }.")]
	private async Task<IReadOnlyList<BundleSnapshot>> ListBundles()
	{
		var bundles = await measurements.GetMeasurementBundles();

		return bundles.Select(bundle => MeasurementSnapshots.ToSnapshot(bundle)).ToList();
	}

	[AiTool("get_table_summary", "Summarise a table", AiToolAccess.Read)]
	[Description("Computes count, min, max, mean and standard deviation of every numeric column over all measurements of a bundle. Prefer this over reading rows when the question is about a whole table (averages, spread, ranges, outlier thresholds). Result: { bundleId, name, total, metrics: [{ metric, unit, count, min, max, mean, standardDeviation }], textColumns (non-numeric column names) }.")]
	private async Task<TableSummary> GetTableSummary([Description("Id of the bundle, from the application state or list_measurement_bundles.")] string bundleId, CancellationToken cancellationToken = default)
	{
		var bundle = await RequireBundle(bundleId);

		// Statistics are accumulated batch by batch so a large bundle is never held in memory at
		// once; for 1,200 measurements the loop reads batches of 500, 500 and 200.
		var statistics = new TableStatistics(MeasurementSnapshots.MetricPool(bundle));
		var skip = 0;
		while (true)
		{
			// Counted per batch because a short batch is the only end signal the loop has.
			var loaded = 0;
			// Sorting is requested with no metric and ascending, which should give the stored
			// order, so batches follow each other without overlap.
			await foreach (var measurement in measurements.GetSortedMeasurements(bundle, null, true, cancellationToken, skip, SummaryBatchSize))
			{
				statistics.Add(measurement);
				loaded++;
			}

			// A batch shorter than the batch size means the bundle is exhausted; an exactly full
			// last batch costs one more, empty, read before stopping.
			if (loaded < SummaryBatchSize)
				break;

			// Advanced by what was actually read, so the next batch starts right after the last
			// one.
			skip += loaded;
		}

		return statistics.Build(bundleId, bundle.Name);
	}

	[AiTool("get_measurements", "Read measurements", AiToolAccess.Read)]
	[Description(
		"Reads a page of measurements from any bundle in the database, independent of what the table window currently shows (no search or filters applied). Page through large bundles with skip and limit; use get_table_summary first when aggregate numbers are enough. " +
		TableFormat)]
	private async Task<MeasurementTable> GetMeasurements(
		[Description("Id of the bundle, from the application state or list_measurement_bundles.")] string bundleId,
		[Description("Number of measurements to skip from the start of the sorted bundle.")] int skip = 0,
		[Description("Maximum number of measurements to return, between 1 and 200.")] int limit = 50,
		[Description("Metric id to sort by, from get_bundle_metrics. Omit to keep the stored order.")] string? sortByMetricId = null,
		[Description("Sort ascending when true, descending when false.")] bool ascending = true,
		CancellationToken cancellationToken = default)
	{
		var bundle = await RequireBundle(bundleId);

		// Out-of-range limits are clamped instead of rejected: 0 becomes 1 and 1,000 becomes 200.
		var pageSize = Math.Clamp(limit, 1, MaxPageSize);
		// A negative skip is treated as 0; a skip past the end yields an empty page while total
		// still reports the full count.
		var offset = Math.Max(0, skip);
		// The total counts the whole bundle, not the page, so the caller can tell how many pages
		// remain.
		var total = await measurements.GetMeasurementCount(bundle, cancellationToken);

		// The metric pool fixes the column order; rows and headers are both built from it so
		// values[i] stays aligned with columns[i].
		var pool = MeasurementSnapshots.MetricPool(bundle);
		var rows = new List<MeasurementRow>();
		await foreach (var measurement in measurements.GetSortedMeasurements(bundle, sortByMetricId, ascending, cancellationToken, offset, pageSize))
			rows.Add(MeasurementSnapshots.ToRow(measurement, pool));

		return new MeasurementTable(bundleId, total, offset, MeasurementSnapshots.ColumnHeaders(pool), rows);
	}

	[AiTool("get_measurement", "Read a measurement", AiToolAccess.Read)]
	[Description("Reads a single measurement by id. Use it to look at one specific measurement, e.g. one mentioned by the user or referenced in an earlier answer. " + TableFormat)]
	private async Task<MeasurementTable> GetMeasurement(
		[Description("Id of the bundle that contains the measurement.")] string bundleId,
		[Description("Id of the measurement.")] string measurementId)
	{
		// Looked up first so an unknown bundle is reported with its own message, before the
		// measurement lookup runs.
		var bundle = await RequireBundle(bundleId);

		// A missing measurement throws, leaving it to the tool host to report the failure.
		var measurement = await measurements.GetCompactMeasurement(bundleId, measurementId)
			?? throw new InvalidOperationException($"Measurement '{measurementId}' was not found in bundle '{bundleId}'.");

		var pool = MeasurementSnapshots.MetricPool(bundle);

		// A single-row table reuses the paged shape, with total 1 and skip 0, so one format
		// description covers both tools.
		return new MeasurementTable(bundleId, 1, 0, MeasurementSnapshots.ColumnHeaders(pool), [MeasurementSnapshots.ToRow(measurement, pool)]);
	}

	[AiTool("get_bundle_metrics", "Read table columns", AiToolAccess.Read)]
	[Description("Lists the metrics (columns) of a bundle. Use it to get the metric ids that get_measurements needs for sorting, or to explain what a column measures. Result: a list of { id, name, unit }.")]
	private async Task<IReadOnlyList<MetricSnapshot>> GetMetrics([Description("Id of the bundle, from the application state or list_measurement_bundles.")] string bundleId)
	{
		var bundle = await RequireBundle(bundleId);

		return MeasurementSnapshots.MetricPool(bundle).Select(metric => MeasurementSnapshots.ToSnapshot(metric)).ToList();
	}

	/// <summary>
	/// Every tool resolves its bundle here, so an unknown id always fails with the same message,
	/// which points the assistant to the listing tool.
	/// </summary>
	private async Task<MeasurementBundle> RequireBundle(string bundleId)
	{
		return await measurements.GetMeasurementBundle(bundleId)
			?? throw new InvalidOperationException($"Measurement bundle '{bundleId}' was not found. Call list_measurement_bundles for valid ids.");
	}
}

/// <summary> A measurement bundle without its measurements. </summary>
/// <param name="Id"> The bundle's unique id. </param>
/// <param name="Name"> The bundle's display name. </param>
/// <param name="LastAccessed"> The last time the bundle was opened. </param>
/// <param name="MetricCount"> How many metric (column) definitions the bundle has. </param>
public sealed record BundleSnapshot(string Id, string Name, DateTime LastAccessed, int MetricCount);

/// <summary> A metric definition: one column of a bundle. </summary>
/// <param name="Id"> The metric's unique id. </param>
/// <param name="Name"> The metric's display name. </param>
/// <param name="Unit"> The unit the metric is measured in. </param>
public sealed record MetricSnapshot(string Id, string Name, string Unit);

/// <summary> One measurement, aligned to the columns of the enclosing <see cref="MeasurementTable"/>. </summary>
/// <param name="Id"> The measurement's unique id. </param>
/// <param name="Index"> The measurement's 1-based position in its bundle. </param>
/// <param name="Name"> The measurement's name, if it has one. </param>
/// <param name="Values"> The values, where <c>Values[i]</c> belongs to <c>Columns[i]</c>; entries are null when the measurement has no value for the metric. </param>
public sealed record MeasurementRow(string Id, int Index, string? Name, IReadOnlyList<object?> Values);
