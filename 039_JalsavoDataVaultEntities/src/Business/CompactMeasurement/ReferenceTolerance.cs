namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A reference with tolerances per metric.
/// </summary>
public class ReferenceTolerance
{
    /// <summary>
    /// The identification.
    /// </summary>
    public string Identifier { get; set; } = null!;


    /// <summary>
    /// The ID of the measurement the reference belongs to.
    /// </summary>
    public string? MeasurementId { get; set; }


    /// <summary>
    /// Whether the reference was entered by hand.
    /// </summary>
    public bool IsManual { get; set; }


    /// <summary>
    /// Whether the reference is listed in the global reference manager.
    /// </summary>
    public bool VisibleInGlobalReferenceManager { get; set; }


    /// <summary>
    /// The name.
    /// </summary>
    public string Name { get; set; } = "";


    /// <summary>
    /// The tolerance values by metric ID.
    /// </summary>
    public Dictionary<string, ToleranceValue> Values { get; set; } = new();
}
