namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A reference value with its warning and error limits.
/// </summary>
public class ToleranceValue
{
    /// <summary>
    /// The lower warning limit.
    /// </summary>
    public double WarningLower { get; set; }


    /// <summary>
    /// The upper warning limit.
    /// </summary>
    public double WarningUpper { get; set; }


    /// <summary>
    /// The reference value.
    /// </summary>
    public double Value { get; set; }


    /// <summary>
    /// The lower error limit.
    /// </summary>
    public double ErrorLower { get; set; }


    /// <summary>
    /// The upper error limit.
    /// </summary>
    public double ErrorUpper { get; set; }
}
