namespace Jalsavo.SeltaVex.Services.SystemCheck
{
    /// <summary>
    /// Represents the Linux link speed of a given USB device.
    /// </summary>
    public enum UsbLinkSpeed
    {
        /// <summary>
        /// Link speed is unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Link speed is low (&lt;= 1.5 Mbit/s).
        /// </summary>
        Low,
        /// <summary>
        /// Link speed is full (12 Mbit/s).
        /// </summary>
        Full,
        /// <summary>
        /// Link speed is high (480 Mbit/s).
        /// </summary>
        High,
        /// <summary>
        /// Link speed is super high (>480 Mbit/s).
        /// </summary>
        Super
    }
}
