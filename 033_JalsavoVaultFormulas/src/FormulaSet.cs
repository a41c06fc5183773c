/*
 * Compiles formula columns into Scriban templates and evaluates them row by row. Each column also
 * becomes a synthetic metric, so its result gets an alias alongside the real metrics. Compile
 * parses every formula and colour-rule condition, then orders the columns so that referenced
 * formula columns come first. EvaluateRow walks that order over a copy of the row values, writing
 * each successful result back under its metric id for later formulas. The returned
 * FormulaRowEvaluation keeps that enlarged row so colour-rule conditions can be checked against it
 * through the same Evaluate path.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;
using Scriban;
using Scriban.Runtime;
using Scriban.Syntax;
using Serilog;
using System.Globalization;
using System.Linq;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// A compiled set of formula columns.
/// </summary>
public sealed class FormulaSet
{
    public required MetricAliasMap Aliases { get; init; }

    public required IReadOnlyList<CompiledFormulaColumn> Columns { get; init; }

    /// <summary>
    /// Compile formula columns against the channel's metric definitions.
    ///
    /// <para>
    /// The synthetic <see cref="Metric"/> created for each column is what lets a formula column
    /// be referenced by other formulas and by the column’s own color rules.
    /// </para>
    /// </summary>
    public static FormulaSet Compile(IReadOnlyList<FormulaColumn> columns, IEnumerable<Metric> metrics)
    {
        // Select is lazy, so these metrics are only created when MetricAliasMap.Build enumerates
        // the concatenated sequence.
        var synthetic = columns.Select(column =>
            {
                // Any result type other than Boolean or String is exposed to formulas as a decimal,
                // including Decimal.
                var dataType = column.ResultType switch
                {
                    FormulaResultType.Boolean => DataTypes.Boolean,
                    FormulaResultType.String => DataTypes.String,
                    _ => DataTypes.Decimal,
                };
                // The column name is stored as the en-US name, which Build sanitizes into the
                // alias; for example, a column named "Profit %" becomes "profit", or "profit_2" if
                // a real numeric metric already holds that name.
                return new Metric(column.MetricId, "formula", new Dictionary<string, string> { ["en-US"] = column.Name }, dataType);
            });

        // Synthetic column metrics enter alias naming together with the real ones; Decimal columns
        // rank with real numeric metrics and claim names in input order.
        var aliases = MetricAliasMap.Build(metrics.Concat(synthetic));

        // Parse problems are not raised here; a Parsed.Error makes Evaluate return a Fail for
        // every row instead.
        var compiled = columns.Select(column => new CompiledFormulaColumn
            {
                Column = column,
                Parsed = ParsedFormula.Parse(column.Formula),
                ColorRuleConditions = column.ColorRules.Select(rule => ParsedFormula.Parse(rule.Condition)).ToList(),
            }).ToList();

        // Columns holds the dependency-sorted list, which is the order EvaluateRow relies on.
        return new FormulaSet
        {
            Aliases = aliases,
            Columns = SortByDependencies(compiled, aliases),
        };
    }

    // Order columns so each is evaluated after the formula columns it references. Columns
    // participating in a dependency cycle are appended with a structural error instead.
    private static List<CompiledFormulaColumn> SortByDependencies(List<CompiledFormulaColumn> compiled, MetricAliasMap aliases)
    {
        // Duplicate metric ids among the columns make ToDictionary throw ArgumentException, so
        // each column needs a distinct id.
        var byMetricId = compiled.ToDictionary(column => column.Column.MetricId);

        // Tally up all the other columns which this one depends on
        var dependencies = compiled.ToDictionary(
            column => column,
            column => column.Parsed.ReferencedGlobals
                .Select(aliases.ResolveMetricId)
                .OfType<string>()
                .Where(metricId => metricId != column.Column.MetricId && byMetricId.ContainsKey(metricId))
                .Select(metricId => byMetricId[metricId])
                .ToList());

        // Columns are compared by reference here, since CompiledFormulaColumn does not override
        // equality.
        var sorted = new List<CompiledFormulaColumn>();
        var resolved = new HashSet<CompiledFormulaColumn>();

        // Each pass moves every column whose dependencies are all resolved. For example, if A
        // references B and B references nothing, the first pass takes B and the second takes A.
        var remaining = new List<CompiledFormulaColumn>(compiled);
        while (remaining.Count > 0)
        {
            List<CompiledFormulaColumn> ready = [.. remaining.Where(column => dependencies[column].All(resolved.Contains))];
            // No progress means the remaining columns can never be resolved. This includes columns
            // that only depend on a cycle without being in one, and all of them get the error.
            if (ready.Count == 0)
            {
                foreach (var stuck in remaining)
                {
                    stuck.StructuralError = "Circular reference between formula columns";
                    sorted.Add(stuck);
                }
                break;
            }

            foreach (var column in ready)
            {
                sorted.Add(column);
                resolved.Add(column);
                remaining.Remove(column);
            }
        }
        return sorted;
    }

    public FormulaRowEvaluation EvaluateRow(FormulaEvaluationInput input)
    {
        // The copy lets formula results be added for later columns without touching the caller's
        // RowValues.
        var rowValues = new Dictionary<string, object>(input.RowValues);
        var results = new Dictionary<string, FormulaCellResult>();

        foreach (var column in Columns)
        {
            FormulaCellResult result;

            // A column with a structural error is never evaluated, so its dependents find no value
            // for it and report it as missing.
            if (column.StructuralError is not null)
            {
                result = FormulaCellResult.Fail(column.StructuralError);
            }
            else
            {
                // No cell value is bound for the column formula itself, so a reference to value
                // here is reported as missing.
                result = Evaluate(column.Parsed, rowValues, input, null, false);
                if (result.HasValue)
                {
                    result = CoerceResult(result.Value, column.Column.ResultType);
                }
            }

            // Record the result, and feed it into the row scope so later columns referencing
            // this one see the value.
            results[column.Column.MetricId] = result;
            // Failed or missing results are not written back; a dependent column then lists this
            // metric id in its own Missing result.
            if (result.HasValue)
            {
                rowValues[column.Column.MetricId] = result.Value;
            }
        }

        // The enlarged rowValues is handed on so colour rules can see formula results as well as
        // the input values.
        return new FormulaRowEvaluation(this, rowValues, input, results);
    }

    /// <summary>
    /// Validate a formula for feedback in the editor. <paramref name="allowValueVariable"/> is
    /// set when validating a color rule condition, where `value` is bound to the cell.
    /// </summary>
    public FormulaValidationResult Validate(string formula, bool allowValueVariable = false)
    {
        var parsed = ParsedFormula.Parse(formula);
        if (parsed.Error is not null)
        {
            return new FormulaValidationResult(false, parsed.Error, []);
        }

        var unknown = new List<string>();
        foreach (var name in parsed.ReferencedGlobals)
        {
            // Inside a colour-rule condition, value is bound at evaluation time and needs no
            // alias.
            if (name == "value" && allowValueVariable)
            {
                continue;
            }

            // Other reserved names are skipped as built-ins. A disallowed value falls through to
            // alias lookup, and it always comes back unknown: Build never gives out a reserved
            // name as an alias, and StoredName escapes a metric id of "value".
            if (!MetricAliasMap.ReservedNames.Contains(name) || name == "value")
            {
                if (Aliases.ResolveMetricId(name) is null)
                {
                    unknown.Add(name);
                }
            }
        }

        // Member names after ref. and stats. must resolve to a metric alias or stored id as well.
        foreach (var name in parsed.ReferencedRefMembers.Concat(parsed.ReferencedStatsMembers))
        {
            if (Aliases.ResolveMetricId(name) is null)
            {
                unknown.Add(name);
            }
        }

        // A formula with no parse error is valid only when every name resolved; the unknown names
        // are returned for display.
        return new FormulaValidationResult(unknown.Count == 0, null, unknown);
    }

    internal FormulaCellResult Evaluate(ParsedFormula parsed, IReadOnlyDictionary<string, object> rowValues, FormulaEvaluationInput input, object? cellValue, bool hasCellValue)
    {
        // Positions are appended so the editor message points at the failing spot in the formula.
        if (parsed.Error is not null)
        {
            return FormulaCellResult.Fail($"{parsed.Error.Message} (line {parsed.Error.Line}, column {parsed.Error.Column})");
        }

        // Check what metrics are missing and return early
        var missing = FindMissingReferences(parsed, rowValues, input, hasCellValue);
        // Missing inputs short-circuit before any template runs, so the result names what is
        // absent instead of a runtime error.
        if (missing.Count > 0)
        {
            return FormulaCellResult.Missing(missing);
        }

        var scope = this.BuildGlobals(rowValues, input);
        if (hasCellValue)
        {
            // Read-only, so a formula cannot reassign the cell value.
            scope.SetValue("value", cellValue, readOnly: true);
        }

        try
        {
            var context = new TemplateContext
            {
                EnableRelaxedMemberAccess = true,
            };
            context.PushGlobal(scope);

            var value = parsed.Template.Evaluate(context);
            // A template that produces null is reported as a failure rather than an empty success.
            return value is null ? FormulaCellResult.Fail("Formula returned no value") : FormulaCellResult.Success(value);
        }
        catch (ScriptRuntimeException e)
        {
            Log.Warning(e, "Formula evaluation failed.");
            // Runtime errors become a failed cell; a bad formula on one row does not abort the
            // whole row evaluation.
            return FormulaCellResult.Fail(e.OriginalMessage);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Formula evaluation failed unexpectedly.");
            return FormulaCellResult.Fail(e.Message);
        }
    }

    private List<string> FindMissingReferences(ParsedFormula parsed, IReadOnlyDictionary<string, object> rowValues, FormulaEvaluationInput input, bool hasCellValue)
    {
        var missing = new List<string>();

        foreach (var global in parsed.ReferencedGlobals)
        {
            // These act as containers; their members are checked in the loops below.
            if (global is "ref" or "stats")
            {
                continue;
            }
            if (global == "value")
            {
                if (!hasCellValue)
                {
                    missing.Add(global);
                }
                continue;
            }
            // Reserved names such as function names and keywords need no row value.
            if (MetricAliasMap.ReservedNames.Contains(global))
            {
                continue;
            }

            var metricId = this.Aliases.ResolveMetricId(global);
            // An unknown name is reported as written, while a known metric without a value is
            // reported by its metric id.
            if (metricId is null)
            {
                missing.Add(global);
                continue;
            }
            // A null row value counts as missing, the same as an absent key.
            if (!rowValues.TryGetValue(metricId, out var value) || value is null)
            {
                missing.Add(metricId);
            }
        }

        foreach (var member in parsed.ReferencedRefMembers)
        {
            var metricId = this.Aliases.ResolveMetricId(member);
            // A null ReferenceValues makes the comparison false, so every ref member is missing
            // when no reference values are supplied.
            if (metricId is not null && input.ReferenceValues?.ContainsKey(metricId) == true)
            {
                continue;
            }
            missing.Add($"ref.{member}");
        }

        foreach (var member in parsed.ReferencedStatsMembers)
        {
            var metricId = this.Aliases.ResolveMetricId(member);
            if (metricId is not null && input.Aggregates?.ContainsKey(metricId) == true)
            {
                continue;
            }
            missing.Add($"stats.{member}");
        }

        return missing;
    }

    private ScriptObject BuildGlobals(IReadOnlyDictionary<string, object> rowValues, FormulaEvaluationInput input)
    {
        var globals = new ScriptObject();
        ImportFunctions(globals);

        var refObject = new ScriptObject();
        var statsObject = new ScriptObject();

        // The map holds both stored ids and aliases, so each value becomes visible under every
        // name that resolves to its metric.
        foreach (var (alias, metricId) in this.Aliases.NameToMetricId)
        {
            // Null values are left out, matching FindMissingReferences, which has already rejected
            // formulas that use them.
            if (rowValues.TryGetValue(metricId, out var value) && value is not null)
            {
                globals.SetValue(alias, value, readOnly: true);
            }
            if (input.ReferenceValues?.TryGetValue(metricId, out var referenceValue) == true)
            {
                refObject.SetValue(alias, referenceValue, readOnly: true);
            }
            if (input.Aggregates?.TryGetValue(metricId, out var stats) == true)
            {
                // Each metric gets its own object, so a formula reads aggregates such as
                // stats.alias.avg.
                var @object = new ScriptObject();
                @object.SetValue("avg", stats.Avg, readOnly: true);
                @object.SetValue("min", stats.Min, readOnly: true);
                @object.SetValue("max", stats.Max, readOnly: true);
                @object.SetValue("sum", stats.Sum, readOnly: true);
                @object.SetValue("count", stats.Count, readOnly: true);
                statsObject.SetValue(alias, @object, readOnly: true);
            }
        }

        // Both objects are set even when empty, so ref and stats always exist as globals.
        globals.SetValue("ref", refObject, readOnly: true);
        globals.SetValue("stats", statsObject, readOnly: true);

        return globals;
    }

    private static void ImportFunctions(ScriptObject globals)
    {
        // Every function name is in ReservedNames, so no metric alias can take a function's name.
        globals.Import("abs", new Func<double, double>(value => Math.Abs(value)));
        globals.Import("sqrt", new Func<double, double>(value => Math.Sqrt(value)));
        globals.Import("floor", new Func<double, double>(value => Math.Floor(value)));
        globals.Import("ceil", new Func<double, double>(value => Math.Ceiling(value)));
        globals.Import("exp", new Func<double, double>(value => Math.Exp(value)));
        globals.Import("log", new Func<double, double>(value => Math.Log(value)));
        globals.Import("log10", new Func<double, double>(value => Math.Log10(value)));
        globals.Import("pow", new Func<double, double, double>((value, power) => Math.Pow(value, power)));
        // The delegates take exactly two doubles, so min and max work on a pair of values rather
        // than a list.
        globals.Import("min", new Func<double, double, double>((first, second) => Math.Min(first, second)));
        globals.Import("max", new Func<double, double, double>((first, second) => Math.Max(first, second)));
        // Math.Round with a digit count rounds midpoints to even; for example, round(2.5, 0) gives
        // 2 and round(3.5, 0) gives 4.
        globals.Import("round", new Func<double, int, double>(Round));
    }

    private static double Round(double value, int digits = 0) => Math.Round(value, digits);

    private static FormulaCellResult CoerceResult(object raw, FormulaResultType resultType)
    {
        switch (resultType)
        {
            case FormulaResultType.Decimal:
            {
                if (raw is bool or string)
                {
                    return FormulaCellResult.Fail($"Formula returned {DescribeType(raw)} but the column type is number");
                }
                // Values that cannot be converted to double, such as objects or arrays, end in the
                // catch and fail with the same message.
                try
                {
                    return FormulaCellResult.Success(Convert.ToDouble(raw, CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Formula result could not be converted to a number.");
                    return FormulaCellResult.Fail($"Formula returned {DescribeType(raw)} but the column type is number");
                }
            }
            case FormulaResultType.Boolean:
                // Only an actual bool passes; a number or text is not treated as true or false.
                return raw is bool ? FormulaCellResult.Success(raw) : FormulaCellResult.Fail($"Formula returned {DescribeType(raw)} but the column type is true/false");
            case FormulaResultType.String:
                // Anything can be shown as text, and a null conversion becomes an empty string.
                return FormulaCellResult.Success(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "");
            default:
                // Result types not handled above pass the raw value through unchanged.
                return FormulaCellResult.Success(raw);
        }
    }

    /// <summary>
    /// Anything other than a bool or a string is described as a number, including values that
    /// failed number conversion.
    /// </summary>
    private static string DescribeType(object value) => value is bool ? "true/false" : value is string ? "text" : "a number";
}

public sealed class CompiledFormulaColumn
{
    public required FormulaColumn Column { get; init; }

    public required ParsedFormula Parsed { get; init; }

    /// <summary>
    /// Index-aligned with Column.ColorRules; ResolveColor takes the colour at the same position as
    /// the matching condition.
    /// </summary>
    public required IReadOnlyList<ParsedFormula> ColorRuleConditions { get; init; }

    // Set for a column in a circular dependency; every row of such a column fails.
    public string? StructuralError { get; set; }
}

/// <summary>
/// All formula columns evaluated for one row, in dependency order. Columns can reference other
/// formula columns: each formula sees the results of the ones computed before it.
/// </summary>
public sealed class FormulaRowEvaluation
{
    private readonly FormulaSet _set;
    /// <summary>
    /// Includes the formula results from EvaluateRow, so conditions can reference other formula
    /// columns.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object> _rowValues;
    private readonly FormulaEvaluationInput _input;

    internal FormulaRowEvaluation(FormulaSet set, IReadOnlyDictionary<string, object> rowValues, FormulaEvaluationInput input, IReadOnlyDictionary<string, FormulaCellResult> results)
    {
        _set = set;
        _rowValues = rowValues;
        _input = input;
        Results = results;
    }

    public IReadOnlyDictionary<string, FormulaCellResult> Results { get; }

    public bool IsConditionMet(ParsedFormula condition, object? cellValue = null, bool hasCellValue = false)
    {
        var result = _set.Evaluate(condition, _rowValues, _input, cellValue, hasCellValue);
        // A condition counts only when it evaluates to a real true; errors, missing inputs and
        // non-bool results all count as false.
        return result is { HasValue: true } and { Value: bool b } && b;
    }

    /// <summary>
    /// The background color for a column's cell — the color of the first color rule, in order,
    /// whose condition is met.
    /// </summary>
    public string? ResolveColor(CompiledFormulaColumn column)
    {
        // Cells that failed or had missing inputs get no colour, since there is no value to bind.
        if (Results.GetValueOrDefault(column.Column.MetricId) is not { HasValue: true } cellResult)
        {
            return null;
        }

        // The first matching rule wins, so rule order decides which colour applies.
        for (var i = 0; i < column.ColorRuleConditions.Count; i++)
        {
            if (IsConditionMet(column.ColorRuleConditions[i], cellResult.Value, hasCellValue: true))
            {
                return column.Column.ColorRules[i].Color;
            }
        }
        return null;
    }
}
