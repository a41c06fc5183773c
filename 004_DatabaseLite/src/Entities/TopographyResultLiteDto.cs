/*
 * LiteDB document for values computed from one measurement's source metric, with an algorithm
 * version, an optional error text and the computation time.
 */
using LiteDB;

namespace Database.Lite.Entities;

public class TopographyResultLiteDto
{
    /// <summary>
    /// Identifier must hold an ObjectId hex string for this getter to succeed. ObjectId.Empty maps
    /// back to a null Identifier.
    /// </summary>
    [BsonId]
    public ObjectId ObjectId
    {
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    [BsonField("id")]
    public string Identifier { get; set; }

    [BsonField("measurement_id")]
    public string MeasurementId { get; set; } = "";

    [BsonField("values")]
    public Dictionary<string, double> Values { get; set; } = [];

    [BsonField("source_metric_id")]
    public string SourceMetricId { get; set; } = "";

    [BsonField("algorithm_version")]
    public int AlgorithmVersion { get; set; }

    [BsonField("error")]
    public string Error { get; set; }

    [BsonField("computed_at")]
    public DateTime ComputedAt { get; set; }
}
