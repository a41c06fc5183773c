using System;
using System.Collections.Generic;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Summary statistics for a single numeric metric, optionally scoped to a group.
/// </summary>
public sealed record MetricSummary(
	string Metric,
	string Unit,
	int Count,
	double Mean,
	double StandardDeviation,
	double Min,
	double Q1,
	double Median,
	double Q3,
	double Max,
	double? CoefficientOfVariationPercent);

/// <summary>
/// Descriptive statistics for one group within a measurement bundle.
/// </summary>
public sealed record GroupSummary(
	string Group,
	int Measurements,
	IReadOnlyList<MetricSummary> Metrics);

/// <summary>
/// Descriptive statistics for a bundle of measurements, optionally grouped.
/// </summary>
public sealed record DescribeResult(
	string? BundleId,
	string? Scope,
	bool Truncated,
	string GroupBy,
	IReadOnlyList<GroupSummary> Groups);

/// <summary>
/// Result of a histogram distribution query.
/// </summary>
public sealed record HistogramResult(
	string Metric,
	string Unit,
	string? Scope,
	MetricSummary Summary,
	IReadOnlyList<HistogramBin> Bins);

/// <summary>
/// A single point identified as an outlier within its scope.
/// </summary>
public sealed record Outlier(
	string Id,
	int Index,
	string? Name,
	double Value,
	double Score);
