/*
 * Stores a user-defined formula column: its formula text, result type, optional unit and decimal
 * places, color rules and optional AI prompts.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Database.Lite.Entities
{
    public class FormulaColumnLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("formula")] public string Formula { get; set; } = "";
        [BsonField("color_rules")] public List<FormulaColorRule> ColorRules { get; set; } = [];
        [BsonField("result_type")] public FormulaResultType ResultType { get; set; }
        [BsonField("unit")] public string? Unit { get; set; }
        /// <summary>
        /// DecimalPlaces and Unit are nullable, so "not set" stays distinct from zero decimal
        /// places or an empty unit.
        /// </summary>
        [BsonField("decimal_places")] public int? DecimalPlaces { get; set; }
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("provenance")] public DefinitionProvenance Provenance { get; set; }
        /// <summary>
        /// Unlike ColorRules, AiPrompts has no initializer and can be null when loaded or newly
        /// built.
        /// </summary>
        [BsonField("ai_prompts")] public List<FormulaAiPrompt>? AiPrompts { get; set; }
    }
}
