namespace Zalralix.Services;

/// <summary>
/// How the evaluation figures are shown to a person.
/// </summary>
public static class TrainingMetricsFormat
{
    /// <summary>
    /// Rounding log-loss to three decimal places makes a small loss read as 0.000, which
    /// suggests the model is perfect rather than merely very good, so a loss below 0.0005 is
    /// shown as below 0.001.
    /// </summary>
    public static string LogLoss(double value) => !(value < 0.0005) ? value.ToString("0.###") : "< 0.001";
}
