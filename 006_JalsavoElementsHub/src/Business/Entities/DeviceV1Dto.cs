namespace Jalsavo.ElementsHub.Business.Entities
{
    /// <summary>
    /// Version 1 representation of device information.
    /// </summary>
    public record DeviceV1Dto
    {
        /// <summary>
        /// Gets the identifier associated with the device.
        /// </summary>
        public required string Identifier { get; init; }

        /// <summary>
        /// Gets the device class identifier.
        /// </summary>
        public required string DeviceClass { get; init; }

        /// <summary>
        /// Gets the device serial number.
        /// </summary>
        public required string SerialNumber { get; init; }

        /// <summary>
        /// Gets the serial numbers registered for this device.
        /// </summary>
        public required string[] SerialNumbers { get; init; }

        /// <summary>
        /// Gets the device model name.
        /// </summary>
        public string? ModelName { get; init; }

        /// <summary>
        /// Gets the hardware variant version.
        /// </summary>
        public string? HardwareVersion { get; init; }

        /// <summary>
        /// Gets the firmware bundle version.
        /// </summary>
        public string? FirmwareVersion { get; init; }

        /// <summary>
        /// Gets the software version identifier.
        /// </summary>
        public string? SoftwareVersion { get; init; }

        /// <summary>
        /// Gets the component-level version details.
        /// </summary>
        public required string[] ComponentVersions { get; init; }
    }
}
