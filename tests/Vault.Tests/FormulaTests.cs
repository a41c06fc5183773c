/*
 * Compiles formula columns against two decimal metrics and evaluates them on a single compact
 * measurement row. The tests check that formulas read metric values by identifier and that one
 * column can use another column's result. They also check that syntax errors, unknown names and a
 * text result in a number column come back as errors on each column, not as exceptions.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Schema;

namespace Vault.Tests;

public class FormulaTests
{
    private static readonly Metric Gloss = new("gloss_60", "values", new Dictionary<string, string> { ["en-US"] = "Gloss 60" }, DataTypes.Decimal, Unit: "GU");
    private static readonly Metric Haze = new("haze", "values", new Dictionary<string, string> { ["en-US"] = "Haze" }, DataTypes.Decimal);

    private static FormulaColumn Column(string id, string formula, FormulaResultType type = FormulaResultType.Decimal) =>
        new() { Identifier = id, Name = id, Formula = formula, ResultType = type };

    private static CompactMeasurement Row(double gloss, double haze) => new()
    {
        Identifier = "1",
        MeasurementBundleId = "b",
        Meta = [],
        Data = [new CompactData("gloss_60", gloss), new CompactData("haze", haze)],
    };

    [Fact]
    public void Formula_columns_compute_from_measurement_values_and_from_each_other()
    {
        var context = new FormulaBundleContext
        {
            Set = FormulaSet.Compile([Column("ratio", "gloss_60 / haze"), Column("pass", "ratio > 5", FormulaResultType.Boolean)], [Gloss, Haze]),
        };

        // Here 87.5 / 12.5 gives 7.0 for ratio, and pass, which reads ratio, is then 7 > 5, which
        // is true. Results are keyed by the column identifier with a Formula_ prefix.
        var results = context.EvaluateRow(Row(87.5, 12.5)).Results;

        Assert.Equal(7.0, results["Formula_ratio"].Value);
        Assert.Equal(true, results["Formula_pass"].Value);
        // A Decimal column maps to a Decimal metric even when its formula is empty.
        Assert.Equal(DataTypes.Decimal, FormulaBundleContext.ToMetric(Column("ratio", "")).DataType);
    }

    [Fact]
    public void Syntax_errors_unknown_names_and_wrong_result_types_are_reported()
    {
        var set = FormulaSet.Compile([Column("broken", "gloss_60 +* ("), Column("text", "\"abc\""), Column("missing", "nothing + 1")], [Gloss, Haze]);

        var validation = set.Validate("gloss_60 +* (");
        Assert.False(validation.IsValid);
        Assert.NotNull(validation.Error);
        Assert.Equal(["nothing"], set.Validate("nothing + 1").UnknownIdentifiers);

        // Evaluating the set still gives a result entry for each of the three columns, and the
        // failing ones carry no value.
        var results = new FormulaBundleContext { Set = set }.EvaluateRow(Row(1, 2)).Results;
        Assert.False(results["Formula_broken"].HasValue);
        Assert.NotNull(results["Formula_broken"].Error);
        Assert.Equal("Formula returned text but the column type is number", results["Formula_text"].Error);
        Assert.False(results["Formula_missing"].HasValue);
    }
}
