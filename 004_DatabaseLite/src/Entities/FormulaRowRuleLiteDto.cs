/*
 * Stores a row-level formula rule: a condition string, the color it applies, and the ids of the
 * columns it targets.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Database.Lite.Entities
{
    public class FormulaRowRuleLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("condition")] public string Condition { get; set; } = "";
        [BsonField("color")] public string Color { get; set; } = "";
        /// <summary>
        /// Holds identifier strings rather than embedded columns; it starts empty.
        /// </summary>
        [BsonField("target_column_ids")] public List<string> TargetColumnIds { get; set; } = [];
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("provenance")] public DefinitionProvenance Provenance { get; set; }
    }
}
