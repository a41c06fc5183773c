using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

namespace Zalralix.Services;

/// <summary>
/// A value worked out by Zalralix from another value rather than read from it — a formula, or a
/// prediction of an AI model. They live under their own names, the <c>Q_</c> and
/// <c>Prediction_</c> prefixes, ride in the measurement like any value, and are kept recognisable
/// by those names.
/// </summary>
public static class ComputedFields
{
    /// <summary>True when <paramref name="fieldId"/> is read rather than worked out by Zalralix, so it can be filtered on.</summary>
    public static bool IsFilterable(string fieldId)
    {
        // A field counts as filterable only when it is neither a formula metric id nor a field
        // with a prediction model id.
        return !FormulaMetrics.IsFormulaMetricId(fieldId) && PredictionMetrics.GetModelId(fieldId) is null;
    }

    /// <summary>The explanation of a computed column that cannot be filtered on.</summary>
    public static string NotFilterable(string fieldId)
    {
        // The field id is quoted into the text as given, with no escaping.
        return $"'{fieldId}' is computed when a row is read (a formula or a model prediction) and cannot be filtered on; " +
               "read it as a column and pick the rows from the result.";
    }
}
