/*
 * LiteDB document for a named set of tolerance values keyed by string and tied to a measurement
 * id.
 */
using LiteDB;

namespace Database.Lite.Entities;

public class ReferenceToleranceLiteDto
{
    /// <summary>
    /// The stored _id is derived from Identifier. A null Identifier reads as ObjectId.Empty, and
    /// setting Empty clears Identifier to null.
    /// </summary>
    [BsonId]
    public ObjectId ObjectId
    {
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    [BsonField("id")]
    public string Identifier { get; set; }

    [BsonField("name")]
    public string Name { get; set; } = "";

    [BsonField("measurement_id")]
    public string MeasurementId { get; set; }

    [BsonField("visible_in_global_reference_manager")]
    public bool VisibleInGlobalReferenceManager { get; set; }

    [BsonField("is_manual")]
    public bool IsManual { get; set; }

    [BsonField("values")]
    public Dictionary<string, Jalsavo.DataVault.Entities.Business.CompactMeasurement.ToleranceValue> Values { get; set; } = [];
}
