using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Model;

/// <summary>A device the hub found and can connect.</summary>
public partial class AvailableDevice
{
    /// <summary>Gets or sets the identifier.</summary>
    public string Identifier { get; set; }

    /// <summary>Gets or sets the device class.</summary>
    public string DeviceClass { get; set; }

    /// <summary>Gets or sets the serial number.</summary>
    public string SerialNumber { get; set; }

    /// <summary>Gets or sets the serial numbers.</summary>
    public List<string> SerialNumbers { get; set; }

    /// <summary>Gets or sets the model name.</summary>
    public string ModelName { get; set; }

    /// <summary>Gets or sets the hardware version.</summary>
    public string HardwareVersion { get; set; }

    /// <summary>Gets or sets the firmware version.</summary>
    public string FirmwareVersion { get; set; }

    /// <summary>Gets or sets the software version.</summary>
    public string SoftwareVersion { get; set; }

    /// <summary>Gets or sets the component versions.</summary>
    public List<string> ComponentVersions { get; set; }

    /// <summary>Gets or sets the discovered.</summary>
    public DateTimeOffset? Discovered { get; set; }
}
