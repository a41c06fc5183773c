/*
 * Stores a measurement bundle: its name, last-access time, optional schema id and hash, meta and
 * metric lists, and its stored tolerances, formula columns, row rules, prediction models and
 * category defaults.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Database.Lite.Entities
{
    public class MeasurementBundleLiteDto
    {
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        /// <summary>
        /// Name is required, so every object initializer must set it, while each list below starts
        /// empty.
        /// </summary>
        [BsonField("name")] public required string Name { get; set; }
        [BsonField("accessed")] public DateTime LastAccessed { get; set; }
        [BsonField("schema_id")] public string? SchemaId { get; set; }
        /// <summary>
        /// SchemaHash and SchemaId are both nullable, so a bundle can be stored with no schema
        /// attached.
        /// </summary>
        [BsonField("schema_hash")] public string? SchemaHash { get; set; }
        [BsonField("managed_by")] public string? ManagedBy { get; set; }
        [BsonField("meta")] public List<Metric> Meta { get; set; } = [];
        [BsonField("metrics")] public List<Metric> Metrics { get; set; } = [];
        [BsonField("reference_tolerances")] public List<StoredReferenceTolerance> ReferenceTolerances { get; set; } = [];
        [BsonField("formula_columns")] public List<StoredFormulaColumn> FormulaColumns { get; set; } = [];
        [BsonField("formula_row_rules")] public List<StoredFormulaRowRule> FormulaRowRules { get; set; } = [];
        [BsonField("prediction_models")] public List<StoredPredictionModel> PredictionModels { get; set; } = [];
        [BsonField("category_defaults")] public List<StoredCategoryDefault> CategoryDefaults { get; set; } = [];
    }
}
