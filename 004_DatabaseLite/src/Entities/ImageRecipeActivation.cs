/*
 * Three stored shapes for applying an image recipe: an activation binds a recipe to a measurement
 * bundle and a source and lists the metrics it yields, and each result ties one measurement to an
 * activation through ActivationId and holds the computed values, warnings and any error. Both
 * activation and result carry a RecipeHash string next to their ids, and both use the
 * ObjectId-from-Identifier key mapping.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Database.Lite.Entities
{
    public class ImageRecipeActivationLiteDto
    {
        [BsonField("bundle_id")] public string BundleId { get; set; } = "";
        [BsonField("recipe_id")] public string RecipeId { get; set; } = "";
        /// <summary>
        /// RecipeName and SourceLabel hold display text stored next to the ids they describe,
        /// defaulting to empty strings.
        /// </summary>
        [BsonField("recipe_name")] public string RecipeName { get; set; } = "";
        [BsonField("source_id")] public string SourceId { get; set; } = "";
        [BsonField("source_label")] public string SourceLabel { get; set; } = "";
        [BsonField("recipe_hash")] public string RecipeHash { get; set; } = "";
        [BsonField("metrics")] public List<ImageRecipeActivationMetricLiteDto> Metrics { get; set; } = [];
        [BsonField("source_is_heightmap")] public bool SourceIsHeightmap { get; set; }
        [BsonField("applied_at")] public DateTime AppliedAt { get; set; }
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
    }

    /// <summary>
    /// Describes one metric an activation produces: a key, a display label and an optional unit.
    /// </summary>
    public class ImageRecipeActivationMetricLiteDto
    {
        [BsonField("key")] public string Key { get; set; } = "";
        [BsonField("label")] public string Label { get; set; } = "";
        [BsonField("unit")] public string? Unit { get; set; }
    }

    public class ImageRecipeResultLiteDto
    {
        [BsonField("activation_id")] public string ActivationId { get; set; } = "";
        [BsonField("measurement_id")] public string MeasurementId { get; set; } = "";
        [BsonField("recipe_hash")] public string RecipeHash { get; set; } = "";
        /// <summary>
        /// Values maps string keys to numbers; Warnings and the nullable Error sit beside it, so
        /// one result can record problems as well as values.
        /// </summary>
        [BsonField("values")] public Dictionary<string, double> Values { get; set; } = [];
        [BsonField("warnings")] public List<string> Warnings { get; set; } = [];
        [BsonField("error")] public string? Error { get; set; }
        [BsonField("computed_at")] public DateTime ComputedAt { get; set; }
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
    }
}
