namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Transfer form of SingleMeasurementData.
/// </summary>
public record SingleMeasurementDataGenericDto : MeasurementDataGenericDto;
