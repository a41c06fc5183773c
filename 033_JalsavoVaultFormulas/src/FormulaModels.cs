using System.Collections.Generic;

namespace Jalsavo.Vault.Formulas;

/// <summary>The outcome of evaluating a formula against one row.</summary>
public record FormulaCellResult
{
    public object? Value { get; private init; }

    /// <summary>Referenced metrics this row did not record, or a required parameter.</summary>
    public IReadOnlyList<string> MissingReferences { get; private init; } = [];

    /// <summary>Syntax and semantic diagnostics, when the formula could not be evaluated.</summary>
    public string? Error { get; private init; }

    /// <summary>
    /// A success carrying a null value still has no value; any error or missing reference wins over
    /// Value.
    /// </summary>
    public bool HasValue => Error is null && MissingReferences.Count == 0 && Value is not null;

    public static FormulaCellResult Success(object? value) => new() { Value = value };

    /// <summary>
    /// Value stays null and Error stays null, so callers tell a missing result from a failure by
    /// MissingReferences.
    /// </summary>
    public static FormulaCellResult Missing(IReadOnlyList<string> missingReferences) =>
        new() { MissingReferences = missingReferences };

    public static FormulaCellResult Fail(string error) => new() { Error = error };
}

/// <summary>Bulk values computed once per bundle, for <c>stats.*</c> references.</summary>
public record MetricAggregates(double Avg, double Min, double Max, double Sum, int Count);

public class FormulaEvaluationInput
{
    /// <summary>Metric id to value for the row being evaluated.</summary>
    public required IReadOnlyDictionary<string, object?> RowValues { get; init; }

    /// <summary>Reference-baseline values, <c>ref.&lt;metricId&gt;</c>. Optional.</summary>
    public IReadOnlyDictionary<string, double>? ReferenceValues { get; init; }

    /// <summary>
    /// Per-metric aggregates for <c>stats.&lt;metricId&gt;</c>. Optional.
    /// </summary>
    public IReadOnlyDictionary<string, MetricAggregates>? Aggregates { get; init; }
}

/// <summary>
/// Error is expected to be null when IsValid is true.
/// </summary>
public record FormulaValidationResult(
    bool IsValid,
    FormulaParseError? Error,
    IReadOnlyList<string> UnknownIdentifiers);
