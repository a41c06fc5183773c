/*
 * Plots the chosen decimal metrics across a list of compact measurements as an ECharts line chart,
 * placed either by list position or by timestamp. OnParametersSet subscribes once to reference
 * changes and refreshes the decimal metric list. On its first run it also restores the saved
 * selection and axis mode. It then drops stale ids, picks a default metric and rebuilds the
 * options when the inputs change. ToggleMetric, SetTimeAxis and the reference-change handler save
 * state where needed and call BuildChart, which builds Options from BuildXAxis, BuildSeriesData
 * and, for a lone metric, AttachReferenceMarks; Dispose removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using Vizor.ECharts;

namespace Zalralix.Components.Compare;

public partial class CompareTrendGraph : ComponentBase, IDisposable
{
	[Parameter]
	[EditorRequired]
	public required List<CompactMeasurement> Measurements { get; set; }

	/// <summary>
	/// Keyed by measurement Identifier; a missing key or a null value both mean the measurement has
	/// no known date.
	/// </summary>
	[Parameter]
	public IReadOnlyDictionary<string, DateTimeOffset?> Timestamps { get; set; } = new Dictionary<string, DateTimeOffset?>();

	[Inject] IDataTableService DataTableService { get; set; }
	[Inject] IStringLocalizer<Global> L { get; set; }
	[Inject] IViewPreferencesService Preferences { get; set; }

	List<Metric> DecimalMetrics { get; set; } = new List<Metric>();
	/// <summary>
	/// Ids no longer present in DecimalMetrics are removed on every parameter pass, and the set is
	/// saved as newline-joined ids.
	/// </summary>
	HashSet<string> SelectedMetricIds { get; } = new HashSet<string>();
	/// <summary>
	/// Makes the restore from preferences happen once, so later parameter updates do not overwrite
	/// choices made during the session.
	/// </summary>
	bool _preferencesRestored;
	bool UseTimeAxis { get; set; }
	ChartOptions Options { get; set; }
	/// <summary>
	/// Incremented by every BuildChart call, including calls that clear Options.
	/// </summary>
	int _chartVersion;
	bool _subscribedToReferences;
	/// <summary>
	/// The list and dictionary instances the current Options were built from, compared by reference
	/// only.
	/// </summary>
	List<Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement> _builtForMeasurements;
	IReadOnlyDictionary<string, DateTimeOffset?> _builtForTimestamps;

	/// <summary>
	/// The time axis is only offered when at least one measurement has a known timestamp.
	/// </summary>
	bool HasTimestamps => Measurements.Any(measurement => measurement.Identifier != null
		&& Timestamps.TryGetValue(measurement.Identifier, out var timestamp) && timestamp != null);

	protected override void OnParametersSet()
	{
		// This method runs on every parameter update, so the flag keeps a single handler attached;
		// Dispose checks the same flag before detaching.
		if (!_subscribedToReferences)
		{
			DataTableService.OnReferencesChanged += HandleReferencesChanged;
			_subscribedToReferences = true;
		}

		// Only decimal metrics that are visible, or that have no display mode, can be plotted.
		DecimalMetrics = DataTableService.GetMetrics()
			.Where(metric => metric.DataType == DataTypes.Decimal && metric.DisplayMode is null or DisplayMode.Visible)
			.ToList();

		if (!_preferencesRestored)
		{
			_preferencesRestored = true;
			UseTimeAxis = Preferences.GetBool(TimeAxisPreference, false);

			// A stored value of "a\nb" restores ids a and b; a missing preference becomes an empty
			// string and restores nothing.
			foreach (var id in (Preferences.Get(MetricsPreference) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
			{
				SelectedMetricIds.Add(id);
			}
		}

		// RemoveWhere returns the number of ids removed, so any removal counts as a trim and
		// forces a rebuild.
		var selectionTrimmed = SelectedMetricIds.RemoveWhere(id => DecimalMetrics.All(metric => metric.MetricId != id)) > 0;

		// First visit: start with the first metric that has a reference value, since only those
		// support pass/fail marks on the graph.
		if (SelectedMetricIds.Count == 0 && DecimalMetrics.Count > 0)
		{
			// Falls back to the first decimal metric when none has a reference value.
			var metric = DecimalMetrics.FirstOrDefault(metric => DataTableService.GetReferenceValueForMetric(metric.MetricId) != null)
				?? DecimalMetrics[0];

			SelectedMetricIds.Add(metric.MetricId);
		}

		// The chart is rebuilt when a different list or timestamp instance arrives, or when the
		// selection was trimmed. Changes made inside the same list are not picked up until a
		// selection, axis mode or reference change triggers a rebuild.
		if (!ReferenceEquals(_builtForMeasurements, Measurements) || !ReferenceEquals(_builtForTimestamps, Timestamps) || selectionTrimmed)
		{
			_builtForMeasurements = Measurements;
			_builtForTimestamps = Timestamps;
			BuildChart();
		}
	}

	static string MetricDisplayName(Metric metric) => MetricDisplayNames.DisplayName(metric);

	/// <summary>
	/// The one-item case reads SelectedMetrics[0], which exists only while the single selected id
	/// matches a decimal metric.
	/// </summary>
	string MetricPickerLabel => SelectedMetricIds.Count switch
	{
		0 => L["Metrics"],
		1 => MetricDisplayName(SelectedMetrics[0]),
		_ => LocalizerPlural.Plural(L, SelectedMetricIds.Count, "{0} metric", "{0} metrics")
	};

	/// <summary>
	/// Keeps DecimalMetrics order, so series colours follow the metric list rather than the order
	/// of clicks.
	/// </summary>
	List<Metric> SelectedMetrics => DecimalMetrics.Where(metric => SelectedMetricIds.Contains(metric.MetricId)).ToList();

	void ToggleMetric(Metric metric)
	{
		// Remove returns false when the id was absent, so the same call both deselects and
		// selects.
		if (!SelectedMetricIds.Remove(metric.MetricId))
		{
			SelectedMetricIds.Add(metric.MetricId);
		}

		// Saves the selection before rebuilding, so the next first visit restores exactly this
		// set.
		Preferences.Set(MetricsPreference, string.Join('\n', SelectedMetricIds));
		BuildChart();
	}

	void SetTimeAxis(bool useTimeAxis)
	{
		UseTimeAxis = useTimeAxis;
		Preferences.SetBool(TimeAxisPreference, useTimeAxis);
		BuildChart();
	}

	/// <summary>
	/// The event can be raised outside the renderer, so InvokeAsync moves the work onto the
	/// component's dispatcher, and StateHasChanged is needed because no UI event triggers a render
	/// here.
	/// </summary>
	void HandleReferencesChanged() => InvokeAsync(() =>
	{
		BuildChart();
		StateHasChanged();
	});

	void BuildChart()
	{
		_chartVersion++;
		var selected = SelectedMetrics;

		// A null Options means there is nothing to plot.
		if (selected.Count == 0 || Measurements.Count == 0)
		{
			Options = null;
			return;
		}

		// A single value axis, named after the unit when all selected metrics with a unit share it.
		var unitAxisIndex = selected
			.Select(metric => metric.Unit ?? "")
			.Where(unit => unit.Length > 0)
			.Distinct()
			.ToList();

		// With units "mm", "mm" and blank, the axis is named "mm"; with "mm" and "kg" it is left
		// unnamed.
		var yAxisList = new List<YAxis>
		{
			new()
			{
				Type = AxisType.Value,
				Name = unitAxisIndex.Count == 1 ? unitAxisIndex[0] : "",
				Position = LeftOrRight.Left,
				Scale = true,
				NameTextStyle = new() { Color = (Color)"#808080" },
				AxisLabel = new() { Color = (ColorOrFunction)"#808080" },
				SplitLine = new() { LineStyle = new() { Color = (Color)"#7e7e7e8f" } },
			},
		};

		var series = new List<ISeries>();

		// Colours cycle through the ten-entry table, so the metric at index 10 reuses the first
		// colour.
		for (var index = 0; index < selected.Count; index++)
		{
			var metric = selected[index];
			var line = new LineSeries
			{
				Name = MetricDisplayName(metric),
				YAxisIndex = 0,
				Data = BuildSeriesData(metric),
				Smooth = false,
				ConnectNulls = false,
				SymbolSize = 7,
				LineStyle = new() { Width = 2, Color = (Color)SeriesColors[index % SeriesColors.Length] },
				ItemStyle = new() { Color = (Color)SeriesColors[index % SeriesColors.Length] },
				Emphasis = new() { Focus = "series" },
			};

			// Reference marks are drawn only when a single metric is shown, because the bands
			// belong to one metric's values.
			if (selected.Count == 1)
			{
				AttachReferenceMarks(line, metric);
			}

			series.Add(line);
		}

		Options = new ChartOptions
		{
			Tooltip = new Tooltip
			{
				Trigger = TooltipTrigger.Axis,
				AxisPointer = new AxisPointer { Type = AxisPointerType.Cross },
			},
			Legend = new Legend
			{
				Show = true,
				Top = (NumberOrString)"0",
				TextStyle = new() { Color = (Color)"#808080" },
			},
			Grid = new Grid
			{
				Left = (NumberOrString)"16",
				Right = (NumberOrString)"16",
				Bottom = (NumberOrString)"40",
				Top = (NumberOrString)"40",
				ContainLabel = true,
			},
			DataZoom = [
				new InsideDataZoom
				{
					// The zoom window starts at the full range, and FilterMode None keeps points
					// outside the window so lines still run to the edges.
					Start = 0,
					End = 100,
					FilterMode = DataZoomFilterMode.None,
					XAxisIndex = (NumberOrNumberArray)0,
				},
			],
			XAxis = BuildXAxis(),
			YAxisList = yAxisList,
			Series = series,
		};
	}

	/// <summary>
	/// Index axis plots measurements in their loaded order, labelled per measurement; time axis
	/// places points at their measurement dates.
	/// </summary>
	XAxis BuildXAxis()
	{
		if (UseTimeAxis)
		{
			return new XAxis
			{
				Type = AxisType.Time,
				AxisLabel = new() { Color = (ColorOrFunction)"#808080" },
				SplitLine = new() { LineStyle = new() { Color = (Color)"#7e7e7e8f" } },
			};
		}

		// Labels are in Measurements order, matching the plain value list from BuildSeriesData one
		// for one by index.
		return new XAxis
		{
			Type = AxisType.Category,
			Data = Measurements.Select(measurement => MeasurementLabel(measurement)).ToList(),
			AxisLabel = new() { Color = (ColorOrFunction)"#808080" },
			SplitLine = new() { LineStyle = new() { Color = (Color)"#7e7e7e8f" } },
		};
	}

	List<object> BuildSeriesData(Metric metric)
	{
		if (UseTimeAxis)
		{
			// Time-axis points come as [timestamp, value] pairs rather than the plain value
			// list the category axis uses; measurements without a timestamp are left out.
			return Measurements
				.Select(measurement => (measurement, timestamp: TimestampFor(measurement)))
				.Where(pair => pair.timestamp != null)
				.Select(pair => (object)new object[]
				{
					pair.timestamp.Value.ToString("O", CultureInfo.InvariantCulture),
					pair.measurement.GetDataFor(metric.MetricId).ToNullableDouble(),
				})
				.ToList();
		}

		// A null value leaves a gap in the line, since ConnectNulls is false.
		return Measurements.Select(measurement => (object)measurement.GetDataFor(metric.MetricId).ToNullableDouble()).ToList();
	}

	DateTimeOffset? TimestampFor(CompactMeasurement measurement)
	{
		// A null Identifier or an absent key yields null, just as a stored null does.
		return measurement.Identifier != null && Timestamps.TryGetValue(measurement.Identifier, out var timestamp) ? timestamp : null;
	}

	static string MeasurementLabel(CompactMeasurement measurement)
	{
		return CompareMeasurementLabels.Describe(measurement);
	}

	public void Dispose()
	{
		if (_subscribedToReferences)
		{
			DataTableService.OnReferencesChanged -= HandleReferencesChanged;
		}
	}

	void AttachReferenceMarks(LineSeries line, Metric metric)
	{
		// Marks are drawn only when both a reference value and a tolerance exist.
		var reference = DataTableService.GetReferenceValueForMetric(metric.MetricId);
		var tolerance = DataTableService.GetToleranceForMetric(metric.MetricId);

		if (reference == null || tolerance == null)
		{
			return;
		}

		var referenceValue = reference.Value;
		// Tolerances are distances from the reference. With reference 10, ideal tolerances 1 and
		// 1, and tolerances 2 and 3, the green band spans 9 to 11, the amber bands span 8 to 9 and
		// 11 to 13, and red dashed lines sit at 8 and 13.
		var (lowerIdealTol, upperIdealTol, lowerTol, upperTol) = tolerance.Value;

		// Silent marks ignore mouse events, so the tooltip and emphasis apply only to the data
		// points.
		line.MarkLine = new MarkLine
		{
			Silent = true,
			Symbol = "none",
			Data = new List<object>
			{
				new { yAxis = reference.Value, name = L["Reference"].Value, lineStyle = new { color = "#66cc99", width = 2, type = "solid" }, label = new { formatter = L["Reference"].Value, position = "insideEndTop" } },
				new { yAxis = referenceValue - lowerTol, lineStyle = new { color = "#ff3b30", width = 1, type = "dashed" } },
				new { yAxis = referenceValue + upperTol, lineStyle = new { color = "#ff3b30", width = 1, type = "dashed" } },
			},
		};

		// Each inner pair gives the two y bounds of one band, and the colour is set on the first
		// bound.
		line.MarkArea = new MarkArea
		{
			Silent = true,
			Data = new List<object>
			{
				new object[]
				{
					new { yAxis = referenceValue - lowerIdealTol, itemStyle = new { color = "#66cc9926" } },
					new { yAxis = referenceValue + upperIdealTol },
				},
				new object[]
				{
					new { yAxis = referenceValue - lowerTol, itemStyle = new { color = "#ffcc0026" } },
					new { yAxis = referenceValue - lowerIdealTol },
				},
				new object[]
				{
					new { yAxis = referenceValue + upperIdealTol, itemStyle = new { color = "#ffcc0026" } },
					new { yAxis = referenceValue + upperTol },
				},
			},
		};
	}

	/// <summary>
	/// Preference keys shared by restore in OnParametersSet and saving in ToggleMetric and
	/// SetTimeAxis.
	/// </summary>
	const string MetricsPreference = "Compare.TrendMetrics";
	const string TimeAxisPreference = "Compare.TimeAxis";

	static readonly string[] SeriesColors =
	[
		"#6699cc",
		"#cc66cc",
		"#66cc99",
		"#cc9966",
		"#99cc66",
		"#ff00ff",
		"#A16C47",
		"#7ec8e3",
		"#e3a17e",
		"#8f7ee3",
	];
}
