/*
 * Defines the wire shape of a measurement component for Newtonsoft.Json, carrying the same named
 * properties as MeasurementComponent but under short JSON keys such as time, srcTime, meta, src,
 * comp, srcSig and sig. Components nests further instances of this record, so a component and its
 * children serialize as one JSON tree. Every member except Type is nullable and marked
 * Required.Default, so an absent key just leaves it null. Type is a C# required member, so object
 * initializers in code must set it.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;

namespace Jalsavo.DataVault.Entities.Business.Measurements
{
    /// <summary>
    /// The record names itself as the type argument of IMeasurementComponentDto, matching Metadata
    /// and Components, which are typed to this DTO rather than to MeasurementComponent, so nested
    /// data stays in DTO form.
    /// </summary>
    public record MeasurementComponentGenericDto : Base.IdentifiableGenericDto, IMeasurementComponentDto<MeasurementComponentGenericDto>
    {
        /// <summary>
        /// Type (MeasurementTypes)
        /// </summary>
        [JsonProperty("type")]
        public required MeasurementTypes Type { get; set; }

        /// <summary>
        /// Name (String)
        /// </summary>
        [JsonProperty("name", Required = Required.Default)]
        public string? Name { get; set; }

        /// <summary>
        /// Timestamp (DateTimeOffset?)
        /// </summary>
        [JsonProperty("time", Required = Required.Default)]
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// SourceTimestamp (DateTimeOffset?)
        /// </summary>
        [JsonProperty("srcTime", Required = Required.Default)]
        public DateTimeOffset? SourceTimestamp { get; set; }

        /// <summary>
        /// Data (IMeasurementData?)
        /// </summary>
        [JsonProperty("data", Required = Required.Default)]
        public IMeasurementData? Data { get; set; }

        /// <summary>
        /// Metadata (IMetadata&lt;MeasurementComponentGenericDto&gt;?)
        /// </summary>
        [JsonProperty("meta", Required = Required.Default)]
        public IMetadata<MeasurementComponentGenericDto>? Metadata { get; set; }

        /// <summary>
        /// Source (IMeasurementSource?)
        /// </summary>
        [JsonProperty("src", Required = Required.Default)]
        public IMeasurementSource? Source { get; set; }

        /// <summary>
        /// Components List&lt;MeasurementComponentGenericDto&gt;()
        /// </summary>
        [JsonProperty("comp", Required = Required.Default)]
        public List<MeasurementComponentGenericDto>? Components { get; set; }

        /// <summary>
        /// SourceSignature (String)
        /// </summary>
        [JsonProperty("srcSig", Required = Required.Default)]
        public string? SourceSignature { get; set; }

        /// <summary>
        /// Signature (String)
        /// </summary>
        [JsonProperty("sig", Required = Required.Default)]
        public string? Signature { get; set; }
    }
}
