using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements
{
    /// <summary>
    /// Region given by X, Y, Width and Height alongside SourceWidth and SourceHeight. Every field
    /// is optional in the JSON, so one that is left out deserializes as 0 rather than raising an
    /// error.
    /// </summary>
    public record ImageRegionMetadataGenericDto
    {
        /// <summary>
        /// X (Int)
        /// </summary>
        [JsonProperty("x", Required = Required.Default)]
        public int X { get; init; }

        /// <summary>
        /// Y (Int)
        /// </summary>
        [JsonProperty("y", Required = Required.Default)]
        public int Y { get; init; }

        /// <summary>
        /// Width (Int)
        /// </summary>
        [JsonProperty("width", Required = Required.Default)]
        public int Width { get; init; }

        /// <summary>
        /// Height (Int)
        /// </summary>
        [JsonProperty("height", Required = Required.Default)]
        public int Height { get; init; }

        /// <summary>
        /// SourceWidth (Int)
        /// </summary>
        [JsonProperty("sourceWidth", Required = Required.Default)]
        public int SourceWidth { get; init; }

        /// <summary>
        /// SourceHeight (Int)
        /// </summary>
        [JsonProperty("sourceHeight", Required = Required.Default)]
        public int SourceHeight { get; init; }
    }
}
