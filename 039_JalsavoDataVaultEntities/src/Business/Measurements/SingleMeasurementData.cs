namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Measurement data holding one value of any type (a number, a text, a list of values, ...).
/// </summary>
public record SingleMeasurementData : MeasurementData
{
    public override string ClassType => "Single";
    public override int Version => 1;
}
