/*
 * Formula contexts are never cached: GetContextForBundle returns null every time, BuildContext
 * compiles the given columns and row rules on each call, and invalidation has nothing to clear.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Schema;

namespace Zalralix.Services;

public class NoOpFormulaContextService : IFormulaContextService
{
    public System.Threading.Tasks.Task<FormulaBundleContext?> GetContextForBundle(MeasurementBundle bundle)
        => System.Threading.Tasks.Task.FromResult<FormulaBundleContext?>(null);
    public System.Threading.Tasks.Task<FormulaBundleContext> BuildContext(
        MeasurementBundle bundle,
        IReadOnlyList<FormulaColumn> columns,
        IReadOnlyList<FormulaRowRule> rules)
    {
        // Metrics in the formula category are left out, so the compiled columns read only meta
        // values and non-formula metrics.
        var rawMetrics = bundle.Meta.Concat(bundle.Metrics.Where(metric => metric.Category != "formula"));
        var set = FormulaSet.Compile(columns, rawMetrics);
        // Each rule's condition is parsed here once and kept with its rule.
        var compiledRules = rules.Select(rule => new CompiledRowRule(rule, ParsedFormula.Parse(rule.Condition))).ToList();
        return System.Threading.Tasks.Task.FromResult(new FormulaBundleContext { Set = set, RowRules = compiledRules });
    }
    public void InvalidateBundle(string bundleId) { }
}
