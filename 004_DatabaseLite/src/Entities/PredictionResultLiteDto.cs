/*
 * LiteDB row for one prediction, keyed by its string id. BsonField pins the field names in
 * snake_case, both scores are optional, and TopScores starts as an empty list.
 */
using LiteDB;

namespace Database.Lite.Entities;

/// <summary>
/// A stored AI prediction: one row per scored image.
/// </summary>
public class PredictionResultLiteDto
{
    [BsonId]
    public string Id { get; set; } = "";

    [BsonField("model_id")]
    public string ModelId { get; set; } = "";

    [BsonField("image_key")]
    public string ImageKey { get; set; } = "";

    [BsonField("weighted_score")]
    public double? WeightedScore { get; set; }

    [BsonField("weighted_average")]
    public double? WeightedAverage { get; set; }

    [BsonField("top_scores")]
    public List<PredictionLabelScoreLiteDto> TopScores { get; set; } = [];
}
