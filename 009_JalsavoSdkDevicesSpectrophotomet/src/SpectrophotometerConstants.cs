/*
 * Shared device-class identifiers, the CM-25cG instrument name, and timing limits: a 60 s
 * measurement timeout, 200 ms measurement and 500 ms trigger poll intervals, and a trigger-poll
 * failure limit of 3.
 */
using System;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

public static class SpectrophotometerConstants
{
    public const string DeviceClass = "spectrophotometer";
    public const string MockDeviceClass = "spectrophotometer-mock";

    public const string Cm25CgInstrumentName = "CM-25cG";

    public static readonly TimeSpan MeasurementTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MeasurementPollInterval = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan TriggerPollInterval = TimeSpan.FromMilliseconds(500);
    public const int TriggerPollFailureLimit = 3;
}
