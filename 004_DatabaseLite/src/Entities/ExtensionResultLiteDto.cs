/*
 * Defines the LiteDB document shapes for extension results, stored under snake_case field names,
 * along with small key and file-id pairs and numeric min/max range records. The result's document
 * id is kept as a string in Identifier. LiteDB reads and writes it as an ObjectId through a
 * computed property.
 */
using System;
using System.Collections.Generic;

using LiteDB;

namespace Database.Lite.Entities
{
    public class ExtensionResultLiteDto
    {
        [BsonId]
        public ObjectId ObjectId
        {
            // A null Identifier reads back as ObjectId.Empty, and a non-null one is parsed by the
            // ObjectId constructor.
            get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
            // Assigning ObjectId.Empty sets Identifier to null, which mirrors the getter, so an
            // unset id round-trips as null.
            set => Identifier = value == ObjectId.Empty ? null : value.ToString();
        }

        /// <summary>
        /// Besides backing the _id ObjectId above, the same string is also persisted as its own
        /// "id" field.
        /// </summary>
        [BsonField("id")] public string Identifier { get; set; }
        [BsonField("measurement_id")] public string MeasurementId { get; set; } = "";
        [BsonField("extension_id")] public string ExtensionId { get; set; } = "";
        [BsonField("source_key")] public string SourceKey { get; set; } = "";
        [BsonField("configuration_hash")] public string ConfigurationHash { get; set; } = "";
        [BsonField("algorithm_version")] public int AlgorithmVersion { get; set; }
        [BsonField("error")] public string Error { get; set; }
        [BsonField("computed_at")] public System.DateTime ComputedAt { get; set; }
        /// <summary>
        /// Values starts as an empty dictionary, so a result with no values still stores an empty
        /// map.
        /// </summary>
        [BsonField("values")] public Dictionary<string, object> Values { get; set; } = new();
    }

    public class ImageRecipeResultImageLiteDto
    {
        [BsonField("key")] public string Key { get; set; } = "";
        [BsonField("file_id")] public string FileId { get; set; } = "";
    }

    public class HeightmapScaleRangeLiteDto
    {
        /// <summary>
        /// These properties have no BsonField attribute, so they are stored under LiteDB's default
        /// member names.
        /// </summary>
        public double Min { get; set; }
        public double Max { get; set; }
        public double MaxOutsideShare { get; set; }
        public string SourceId { get; set; } = "";
    }

    public class NumericInputRangeLiteDto
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public string MetricId { get; set; } = "";
        public string Label { get; set; } = "";
    }
}
