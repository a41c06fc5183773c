/*
 * Shared constants: a device class name, a serial number string and four timeout values.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business;

public class Constants
{
    public const string DeviceClass = "tams";

    public const string DummySerialNumber = "";

    public const int Timeout = 5000;

    public const int MeasurementTimeout = 30000;

    public const int ShutdownTimeout = 20000;

    public const int ImageTimeout = 20000;
}
