/*
 * Holds device connection, identity, licensing, version and calibration values for JSON exchange
 * through Newtonsoft.Json, with each attribute mapping a property to a snake_case key.
 */
using Newtonsoft.Json;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.DTOs
{
    public record AesthetixDeviceSettings
    {
        /// <summary>
        /// A missing key leaves this bool false on deserialization, which reads the same as a
        /// reported disconnection.
        /// </summary>
        [JsonProperty("hardware_connected")]
        public bool IsHardwareConnected { get; set; }

        [JsonProperty("hardware_id")]
        public string? HardwareIdentifier { get; set; }

        [JsonProperty("serial_number")]
        public string? SerialNumber { get; set; }

        [JsonProperty("license")]
        public bool LicenseAvailable { get; set; }

        [JsonProperty("sw_version")]
        public string? SoftwareVersion { get; set; }

        [JsonProperty("fw_version")]
        public string? FirmwareVersion { get; set; }

        /// <summary>
        /// Without a JsonProperty attribute, Newtonsoft uses the property name SerialNumbers as the
        /// JSON key.
        /// </summary>
        public string?[]? SerialNumbers { get; set; }

        /// <summary>
        /// Absent calibration keys deserialize to 0.0, so a zero target cannot be told apart from a
        /// missing one.
        /// </summary>
        [JsonProperty("gloss_cal_target")]
        public double GlossCalTarget { get; set; }
        [JsonProperty("height_cal_target")]
        public double HeightCalTarget { get; set; }
        [JsonProperty("radiance_factor")]
        public double RadianceFactor { get; set; }
        [JsonProperty("visual_contrast_cal_target")]
        public double VisualContrastCalTarget { get; set; }
        [JsonProperty("visual_gloss_cal_target")]
        public double VisualGlossCalTarget { get; set; }
        [JsonProperty("led_conversion_factor_80ma")]
        public double LedConversionFactor80Ma { get; set; }
    }
}
