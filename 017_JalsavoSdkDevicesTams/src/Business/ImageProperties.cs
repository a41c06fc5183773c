namespace Jalsavo.Sdk.Devices.Tams.Business;

/// <summary>
/// The camera image geometry the instrument last reported; null until it has.
/// </summary>
public class ImageProperties
{
  public int? ImageWidth { get; set; }
  public int? ImageHeight { get; set; }
  public float? IntegrationTime { get; set; }
}
