/*
 * JSON form of the image scale, where Newtonsoft reads the init-only value from key
 * millimetersPerPixel and a missing key leaves zero.
 */
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements
{
    public record ImageScaleMetadataGenericDto
    {
        /// <summary>
        /// MillimetersPerPixel (double)
        /// </summary>
        [JsonProperty("millimetersPerPixel", Required = Required.Default)]
        public double MillimetersPerPixel { get; init; }
    }
}
