using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

namespace Zalralix.Services;

/// <summary>
/// Builds the <see cref="FormulaBundleContext"/> for a
/// <see cref="MeasurementBundle"/>.
/// </summary>
public interface IFormulaContextService
{
    /// <summary>Returns the context for a bundle.</summary>
    Task<FormulaBundleContext> GetContextForBundle(MeasurementBundle bundle);

    /// <summary>Builds the context for the given <paramref name="columns"/>/<paramref name="rules"/>.</summary>
    Task<FormulaBundleContext> BuildContext(MeasurementBundle bundle, IReadOnlyList<FormulaColumn> columns, IReadOnlyList<FormulaRowRule> rules);

    /// <summary>
    /// Call after a bundle's columns or rules change so its context is rebuilt on the next request.
    /// </summary>
    void InvalidateBundle(string bundleId);

    /// <summary>
    /// Default body does nothing, so implementers need not override it.
    /// </summary>
    public void Reset() { }
}
