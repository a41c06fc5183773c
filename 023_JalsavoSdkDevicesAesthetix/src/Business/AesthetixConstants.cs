/*
 * Holds fixed settings for the Aesthetix device: two device class names, a dummy serial number, a
 * set of timeouts, a license file name, two pixel scales and the shade lighting angles. All are
 * compile-time constants except the tilt list.
 */
namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

using System.Collections.Generic;

public static class AesthetixConstants
{
    public const string DeviceClass = "aesthetix";

    public const string MockDeviceClass = "aesthetix-mock";

    public const string DummySerialNumber = "AEX8000000";

    public const int Timeout = 5000;

    /// <summary>
    /// 5 * 60000 gives 300000, five times MeasurementTimeout.
    /// </summary>
    public const int KernelStartTimeout = 5 * 60000;

    public const int KernelShutdownTimeout = 20000;

    public const int DeviceReadyTimeout = 20000;

    public const int StartAbortTimeout = 5000;

    public const int MeasurementTimeout = 60000;

    public const int CalibrationTimeout = 60000;

    public const int ImageTimeout = 20000;

    public const int LiveViewTimeout = 10000;

    public const string LicenseFilename = "license_RIL_full.dat";

    public const double AspecMillimetersPerPixel = 0.0091522;

    public const double SpecMillimetersPerPixel = 0.005;

    public const double ShadeLightSlantDegrees = 45;

    /// <summary>
    /// Six angles, each 60 degrees apart, run in descending order from 300 to 0.
    /// </summary>
    public static readonly IReadOnlyList<double> ShadeLightTiltDegrees = [300d, 240d, 180d, 120d, 60d, 0];
}
