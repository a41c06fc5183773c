namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// Container formats used when returning measurement results.
/// </summary>
public enum MeasurementContainerFormats
{
  /// <summary>
  /// RAE binary format.
  /// </summary>
  RaeBinary,

  /// <summary>
  /// RAE JSON format.
  /// </summary>
  RaeJson
}
