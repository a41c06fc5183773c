using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Ai.Tools
{
	/// <summary>
	/// Streaming per-metric statistics over a table (a bundle or one collection): min/max/mean and standard
	/// deviation in one pass, plus the non-numeric columns, over measurements loaded from the data vault.
	/// </summary>
	public sealed class TableStatistics
	{
		private readonly IReadOnlyList<Metric>                _metrics;
		private readonly Dictionary<string, Accumulator> _accumulators;
		private readonly HashSet<string>                 _textColumns;
		private int _total;

		public TableStatistics(IReadOnlyList<Metric> metrics)
		{
			_metrics = metrics;
			// ToDictionary throws on a duplicate MetricId. Columns whose metric is not in this
			// list are ignored in Add.
			_accumulators = _metrics.ToDictionary(metric => metric.MetricId, _ => new Accumulator());
			_textColumns = new HashSet<string>();
		}

		/// <summary>Folds one measurement into the running statistics.</summary>
		public void Add(CompactMeasurement measurement)
		{
			// Counts every measurement, including ones with no recognised columns.
			_total++;

			// Meta and Data columns are treated alike, so a metric appearing in both counts twice
			// for one measurement.
			foreach (CompactData column in measurement.Meta.Concat(measurement.Data))
			{
				if (_accumulators.TryGetValue(column.MetricId, out Accumulator? accumulator))
				{
					if (MeasurementSnapshots.AsNumber(column.Value) is double number)
						accumulator.Add(number);
					else if (column.Value is string text && text.Length > 0)
						_textColumns.Add(column.MetricId);
				}
			}
		}

		/// <summary>Assembles the finished summary: one row per metric that had values, plus the text columns.</summary>
		public TableSummary Build(string bundleId, string name)
		{
			List<MetricStatistics> metrics = _metrics
				.Where(metric => _accumulators[metric.MetricId].Count > 0)
				.Select(metric => _accumulators[metric.MetricId].ToStatistics(MeasurementSnapshots.ResolveName(metric), metric.Unit))
				.ToList();

			List<string> text = _metrics
				.Where(metric => _textColumns.Contains(metric.MetricId) && _accumulators[metric.MetricId].Count == 0)
				.Select(MeasurementSnapshots.ResolveName)
				.ToList();

			return new TableSummary(bundleId, name, _total, metrics, text);
		}

		/// <summary>Running count/sum/sum-of-squares/min/max for one metric.</summary>
		private sealed class Accumulator
		{
			private double _sum;
			private double _sumOfSquares;

			public int    Count { get; private set; }
			/// <summary>
			/// The infinities are only seeds. A metric with no values is never reported, so they do
			/// not appear in the output.
			/// </summary>
			public double Min   { get; private set; } = double.PositiveInfinity;
			public double Max   { get; private set; } = double.NegativeInfinity;

			public void Add(double value)
			{
				Count++;
				_sum          += value;
				_sumOfSquares += value * value;
				Min            = Math.Min(Min, value);
				Max            = Math.Max(Max, value);
			}

			/// <summary>
			/// Min/max/mean and population standard deviation. Computed from count/sum/sum-of-squares, so the
			/// whole table streams through without retaining a column of values; the clamp absorbs the tiny
			/// floating-point-negative the E[x²]−mean² form can produce.
			/// </summary>
			public MetricStatistics ToStatistics(string name, string unit)
			{
				// Count is at least one here, because Build only calls this for metrics whose
				// Count is above zero.
				double mean     = _sum / Count;
				// Population variance as E[x²] − mean². For 2, 4, 6: 56/3 − 16 ≈ 2.667, so the
				// deviation is about 1.633. Rounding can leave a value slightly below zero, which
				// would make Math.Sqrt return NaN.
				double variance = Math.Max(0, _sumOfSquares / Count - mean * mean);

				return new MetricStatistics(name, unit, Count,
					Math.Round(Min, 4), Math.Round(Max, 4), Math.Round(mean, 4), Math.Round(Math.Sqrt(variance), 4));
			}
		}
	}
}
