using LiteDB;
using Newtonsoft.Json;

namespace Database.Lite.Entities;

/// <summary>
/// Weight applied to one feature metric when scoring new samples against a
/// reference set.
/// </summary>
public class ReferenceFeatureWeightLiteDto
{
    [BsonField("metric_id")]
    public string MetricId { get; set; } = "";

    /// <summary>
    /// Defaults to 1.0, so a weight that was never set counts fully rather than dropping the
    /// metric.
    /// </summary>
    [BsonField("weight")]
    public double Weight { get; set; } = 1.0;
}

/// <summary>
/// One numeric feature of a reference sample, keyed by its measurement metric id.
/// </summary>
public class ReferenceFeatureLiteDto
{
    [BsonField("metric_id")]
    public string MetricId { get; set; } = "";

    [BsonField("value")]
    public double Value { get; set; }
}

/// <summary>One labelled reference particle (or sample description).</summary>
public class ReferenceSampleLiteDto
{
    [BsonField("label")]
    public string Label { get; set; } = "";

    [BsonField("type")]
    public string Type { get; set; }

    [BsonField("product")]
    public string Product { get; set; }

    /// <summary>
    /// Nullable bounds: a missing value means that side of the size range is open, not zero.
    /// </summary>
    [BsonField("size_min_um")]
    public double? SizeRangeMinUm { get; set; }

    [BsonField("size_max_um")]
    public double? SizeRangeMaxUm { get; set; }

    [BsonField("ordinal_index")]
    public double? OrdinalIndex { get; set; }

    [BsonField("thumbnail")]
    public byte[] ThumbnailPng { get; set; }

    [BsonField("features")]
    public List<ReferenceFeatureLiteDto> Features { get; set; } = [];
}

/// <summary>
/// Persisted reference set with its labelled samples, feature weights and its
/// own recipe steps.
/// </summary>
public class ReferenceSetLiteDto
{
    [BsonId]
    public ObjectId ObjectId
    {
        // Maps the string id to the BSON key both ways: a null Identifier reads as ObjectId.Empty,
        // and assigning ObjectId.Empty clears it back to null. A non-null Identifier must be a
        // valid ObjectId hex string or this getter throws.
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    /// <summary>
    /// The same id is also stored as a readable string field, so queries can filter on "id" without
    /// converting to ObjectId.
    /// </summary>
    [BsonField("id")]
    public string Identifier { get; set; }

    [BsonField("name")]
    public string Name { get; set; } = "";

    [BsonField("mode")]
    public int Mode { get; set; }

    [BsonField("modality")]
    public int Modality { get; set; }

    [BsonField("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [BsonField("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }

    [BsonField("steps")]
    public List<ImageRecipeStepLiteDto> RecipeSteps { get; set; } = [];

    [BsonField("weights")]
    public List<ReferenceFeatureWeightLiteDto> FeatureWeights { get; set; } = [];

    [BsonField("references")]
    public List<ReferenceSampleLiteDto> References { get; set; } = [];
}
