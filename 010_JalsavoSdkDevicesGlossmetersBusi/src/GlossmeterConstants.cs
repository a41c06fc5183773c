namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>Static configuration values shared across the glossmeter SDK.</summary>
public static class GlossmeterConstants
{
    /// <summary>Glossmeter device class identifier used in <c>MeasurementComponent</c>.</summary>
    public const string DeviceClass = "glossmeter";

    /// <summary>Mock/back-up glossmeter device class identifier.</summary>
    public const string MockDeviceClass = "glossmeter-mock";

    /// <summary>Buffered raw bytes are discarded when the device is silent for this long.</summary>
    public static readonly TimeSpan FrameResetTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Maximum time to wait for a measurement.</summary>
    public static readonly TimeSpan MeasurementTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Remote trigger command (ASCII 'R') written to the remote control characteristic.</summary>
    public static readonly byte[] RemoteTriggerCommand = "R"u8.ToArray();
}
