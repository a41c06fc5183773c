using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// Everything needed to evaluate formula columns and row rules for a set of measurement
/// rows, built once per bundle. This is a calculation-only service: it contains the
/// formulas and the reference baseline, nothing else.
/// </summary>
public sealed class FormulaBundleContext
{
    public required FormulaSet Set { get; init; }
    public IReadOnlyList<CompiledRowRule> RowRules { get; init; } = [];
    public IReadOnlyDictionary<string, double>? ReferenceValues { get; init; }

    /// <summary>
    /// <c>stats.*</c> bulk values. Only computed over the bundle when some formula actually
    /// references one, since the rows themselves may be a partial page of a larger filtered set.
    /// </summary>
    public IReadOnlyDictionary<string, MetricAggregates>? Aggregates { get; init; }

    public bool HasColumns => Set.Columns.Count > 0;
    public bool HasRowRules => RowRules.Count > 0;

    /// <summary>
    /// Aggregates cost a pass over all rows, so callers check this first and leave Aggregates null
    /// when no formula uses stats.
    /// </summary>
    public static bool NeedsAggregates(IEnumerable<ParsedFormula> formulas) =>
        formulas.Any(parsed => parsed.ReferencedStatsMembers.Count > 0);

    // --- Row evaluation ---

    public FormulaRowEvaluation EvaluateRow(CompactMeasurement measurement) =>
        Set.EvaluateRow(new FormulaEvaluationInput
        {
            RowValues = BuildRowValues(measurement),
            ReferenceValues = ReferenceValues,
            Aggregates = Aggregates,
        });

    /// <summary>
    /// The colour a row rule assigns to this column, or null when no rule matches it.
    /// </summary>
    public string? ResolveRowColor(FormulaRowEvaluation evaluation, string columnId)
    {
        // Rules are evaluated top to bottom and the first match wins.
        foreach (var rowRule in RowRules)
        {
            // A rule with no target columns applies to every column; otherwise the column must be
            // listed.
            if ((rowRule.Rule.TargetColumnIds.Count == 0 || rowRule.Rule.TargetColumnIds.Contains(columnId))
                && evaluation.IsConditionMet(rowRule.Condition))
            {
                return rowRule.Rule.Color;
            }
        }

        return null;
    }

    // --- Row-value assembly ---

    public static Dictionary<string, object?> BuildRowValues(CompactMeasurement measurement)
    {
        // Meta values go in first, so a data value with the same metric id overwrites the meta
        // value.
        Dictionary<string, object?> values = [];
        foreach (var meta in measurement.Meta)
        {
            values[meta.MetricId] = meta.Value;
        }

        foreach (var datum in measurement.Data)
        {
            // A stored formula value is excluded: formulas are recalculated, never read back.
            if (!FormulaMetrics.IsFormulaMetricId(datum.MetricId))
            {
                values[datum.MetricId] = datum.Value;
            }
        }

        return values;
    }

    /// <summary>
    /// Unlike BuildRowValues this does not skip formula-prefixed metric ids, so stored formula
    /// values are aggregated if present in the input.
    /// </summary>
    public static Dictionary<string, MetricAggregates> ComputeAggregates(IEnumerable<CompactMeasurement> measurements)
    {
        Dictionary<string, (double Sum, double Min, double Max, int Count)> totals = [];
        foreach (var measurement in measurements)
        {
            foreach (var datum in measurement.Data)
            {
                var numeric = datum.Value switch
                {
                    double d => d,
                    int i => (double)i,
                    _ => (double?)null
                };
                if (numeric is null)
                {
                    continue;
                }

                if (totals.TryGetValue(datum.MetricId, out var existing))
                {
                    // Running sum, min, max and count per metric; only double and int values
                    // count, so text or booleans never enter a metric's statistics.
                    totals[datum.MetricId] = (existing.Sum + numeric.Value,
                        System.Math.Min(existing.Min, numeric.Value),
                        System.Math.Max(existing.Max, numeric.Value),
                        existing.Count + 1);
                }
                else
                {
                    totals[datum.MetricId] = (numeric.Value, numeric.Value, numeric.Value, 1);
                }
            }
        }

        // Avg is Sum / Count; Count is at least 1 for every key, so no division by zero. Example:
        // values 2, 4 and 9 give Avg 5, Min 2, Max 9, Sum 15, Count 3.
        return totals.ToDictionary(pair => pair.Key,
            pair => new MetricAggregates(pair.Value.Sum / pair.Value.Count, pair.Value.Min, pair.Value.Max,
                pair.Value.Sum, pair.Value.Count));
    }

    // --- Presentation ---

    /// <summary>
    /// A formula column presented as an addressable <see cref="Metric"/>, so existing metric
    /// system infrastructure (display names, units, sizing, freezing) applies unchanged.
    /// </summary>
    public static Metric ToMetric(FormulaColumn column) => new(
        MetricId: column.MetricId,
        Category: FormulaMetrics.Category,
        Names: new Dictionary<string, string> { ["en-US"] = column.Name },
        DataType: column.ResultType switch
        {
            FormulaResultType.String => DataTypes.String,
            FormulaResultType.Boolean => DataTypes.Boolean,
            _ => DataTypes.Decimal
        },
        Unit: column.Unit,
        DecimalPlaces: column.ResultType == FormulaResultType.Decimal ? column.DecimalPlaces ?? 2 : null,
        DisplayMode: DisplayMode.CalculatedVisible);
}

/// <summary>A row rule together with its parsed condition.</summary>
public sealed record CompiledRowRule(FormulaRowRule Rule, ParsedFormula Condition);
