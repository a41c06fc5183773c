namespace Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;

/// <summary>
/// Identity of the instrument as reported over the M3AP channel.
/// </summary>
internal sealed record ColorFlexIdentity
{
    /// <summary>
    /// Serial number with surrounding whitespace removed.
    /// </summary>
    public required string SerialNumber { get; init; }

    /// <summary>
    /// <c>0</c> means 45/0 and <c>1</c> means diffuse.
    /// </summary>
    public required char Flavor { get; init; }

    /// <summary>
    /// Instrument type character from the identity reply.
    /// </summary>
    public required char InstrumentType { get; init; }

    /// <summary>
    /// Sensor name from the identification reply, if present.
    /// </summary>
    public string? SensorName { get; init; }

    /// <summary>
    /// Firmware version from the identification reply, if present.
    /// </summary>
    public string? FirmwareVersion { get; init; }

    /// <summary>
    /// Human description of the geometry flavour byte.
    /// </summary>
    public string Geometry => Flavor switch
    {
        '0' => "45/0",
        '1' => "Diffuse",
        _ => $"flavor {Flavor}",
    };
}
