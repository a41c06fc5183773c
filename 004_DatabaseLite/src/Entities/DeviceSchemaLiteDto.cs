/*
 * Persisted device schema: a named, versioned list of Metric entries plus the hash strings tied to
 * it, keyed through the ObjectId-from-Identifier mapping.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Database.Lite.Entities
{
    public class DeviceSchemaLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("version")] public string Version { get; set; } = "1.0";
        /// <summary>
        /// Hashes is a list, so one schema can carry several hash strings; it starts empty rather
        /// than null.
        /// </summary>
        [BsonField("hashes")] public List<string> Hashes { get; set; } = [];
        [BsonField("metrics")] public List<Metric> Metrics { get; set; } = [];
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("provenance")] public DefinitionProvenance Provenance { get; set; }
        /// <summary>
        /// IsBuiltIn and IsBestGuess are independent flags, and both are false unless set.
        /// </summary>
        [BsonField("is_built_in")] public bool IsBuiltIn { get; set; }
        [BsonField("is_best_guess")] public bool IsBestGuess { get; set; }
    }
}
