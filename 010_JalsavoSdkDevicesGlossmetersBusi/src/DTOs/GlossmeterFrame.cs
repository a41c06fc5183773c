namespace Jalsavo.Sdk.Devices.Glossmeters.Business.DTOs
{
    /// <summary>
    /// One bundled glossmeter measurement as received from the device.
    /// <see cref="Values"/> holds readings keyed by name.
    /// </summary>
    public sealed record GlossmeterFrame
    {
        /// <summary>Device-supplied serial number when present on the frame; otherwise empty.</summary>
        public string SerialNumber { get; init; } = string.Empty;

        /// <summary>
        /// Required with no default, so every frame must state when it was taken; the mock uses the
        /// current UTC time.
        /// </summary>
        public required DateTimeOffset Timestamp { get; init; }

        /// <summary>
        /// Readings (e.g. <c>GLOSS60</c>, <c>Haze</c>, <c>HAZE C</c>, <c>DOI</c>),
        /// exactly as the device named them.
        /// </summary>
        public required IReadOnlyDictionary<string, string> Values { get; init; }

        /// <summary>
        /// Goniophotometer data; empty when not available.
        /// </summary>
        public required IReadOnlyList<GonioPoint> GonioPoints { get; init; }
    }

    /// <summary>One goniophotometer sample.</summary>
    /// <param name="Angle">Angle in degrees.</param>
    /// <param name="Value">Intensity value reported by the device.</param>
    public sealed record GonioPoint(double Angle, double Value);

    /// <summary>Event payload for <see cref="Jalsavo.Sdk.Devices.Glossmeters.Business.Mock.MockGlossmeterDevice.MeasurementReceived"/>.</summary>
    public sealed class GlossmeterMeasurementEventArgs : EventArgs
    {
        /// <summary>
        /// The raw frame is carried next to the converted component so handlers can read reading
        /// names the converter does not keep.
        /// </summary>
        public required GlossmeterFrame Frame { get; init; }
        /// <summary>
        /// Fully qualified so this file needs no extra using directive for the measurements
        /// namespace.
        /// </summary>
        public required Jalsavo.DataVault.Entities.Business.Measurements.MeasurementComponent Component { get; init; }
    }
}
