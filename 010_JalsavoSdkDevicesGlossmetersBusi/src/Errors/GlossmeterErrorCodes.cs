namespace Jalsavo.Sdk.Devices.Glossmeters.Business.Errors
{
    /// <summary>
    /// Device-specific error codes emitted by the glossmeter family.
    /// </summary>
    public enum GlossmeterErrorCodes
    {
        /// <summary>The SOF/EOF option is not activated on the device.</summary>
        E54SofEofOptionNotActivated = 0,

        /// <summary>The ID option is not activated on the device.</summary>
        E55IdOptionNotActivated = 1,

        /// <summary>The measurement timed out.</summary>
        E56MeasurementTimeout = 2,

        /// <summary>The serial number could not be read.</summary>
        E57UnableToReadSerialNumber = 3,

        /// <summary>Remote measurement triggering is not supported.</summary>
        E58RemoteTriggerNotSupported = 4
    }
}
