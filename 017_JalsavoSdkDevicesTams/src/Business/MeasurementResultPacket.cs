using Jalsavo.Sdk.Devices.Tams.Models.Structures;

namespace Jalsavo.Sdk.Devices.Tams.Business;

/// <summary>
/// One measurement as the instrument sends it: the header, the project it belongs to, the
/// algorithm's result structure and, for high gloss, the spectrum.
/// </summary>
public class MeasurementResultPacket
{
  public InitialStructure Init;
  public ProjectSettings Project;
  public object? ResultData;
  public float[]? Spectrum;
}
